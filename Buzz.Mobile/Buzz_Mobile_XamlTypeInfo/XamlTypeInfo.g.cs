#pragma warning disable 1591, 1573, 0105, 0162, 219

namespace Buzz.Mobile.Buzz_Mobile_XamlTypeInfo
{
		#region activate_fields
        internal delegate object Activator();
        internal delegate void AddToCollection(object instance, object item);
        internal delegate void AddToDictionary(object instance, object key, object item);
        internal delegate object BoxInstanceMethod(object instance);
        internal delegate object CreateFromStringMethod(string args);
        internal delegate object Getter(object instance);
        internal delegate void Setter(object instance, object value);
        internal delegate void StaticInitializer();
		#endregion
}

#pragma warning restore 1591, 1573, 0105, 0162, 219
