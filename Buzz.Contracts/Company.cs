/*
 * Declares short-backed enums for company license status and member role. Role numbering starts at
 * 1.
 */
namespace Buzz.Contracts;

public enum CompanyLicenseStatus : short
{
    Missing = 0,
    Active = 1,
    Expired = 2,
    SeatLimitReached = 3
}

public enum CompanyMemberRole : short
{
    Member = 1,
    Admin = 2,
    Owner = 3
}
