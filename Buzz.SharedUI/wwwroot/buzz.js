// Browser functions that the Buzz screens and the platform services call through IJSRuntime.
// Plain script: every object is a global (window.buzzX) and every call goes through one of them.
// Results that .NET decodes carry bare base64 (no "data:" prefix). Where the browser lacks a
// feature, a function returns what its caller treats as nothing found.
(function () {
    'use strict';

    var scriptBase = (document.currentScript && document.currentScript.src || '').replace(/buzz\.js(\?.*)?$/, '') || '_content/Buzz.SharedUI/';

    // ---- small helpers ----------------------------------------------------------------------

    function stamp() {
        var d = new Date();
        var p = function (n) { return String(n).padStart(2, '0'); };
        return d.getFullYear() + p(d.getMonth() + 1) + p(d.getDate()) + '-' + p(d.getHours()) + p(d.getMinutes()) + p(d.getSeconds());
    }

    function baseType(type) {
        return (type || '').split(';')[0].trim();
    }

    function extension(type) {
        var sub = baseType(type).split('/')[1] || 'bin';
        return sub === 'jpeg' ? 'jpg' : sub;
    }

    function blobToBase64(blob) {
        return new Promise(function (resolve, reject) {
            var reader = new FileReader();
            reader.onload = function () {
                var text = String(reader.result || '');
                resolve(text.slice(text.indexOf(',') + 1));
            };
            reader.onerror = function () { reject(reader.error); };
            reader.readAsDataURL(blob);
        });
    }

    function base64ToBlob(base64, type) {
        var binary = atob(base64 || '');
        var bytes = new Uint8Array(binary.length);
        for (var i = 0; i < binary.length; i++) bytes[i] = binary.charCodeAt(i);
        return new Blob([bytes], { type: type || 'application/octet-stream' });
    }

    function saveHref(href, fileName) {
        var a = document.createElement('a');
        a.href = href;
        a.download = fileName || 'download';
        a.style.display = 'none';
        document.body.appendChild(a);
        a.click();
        a.remove();
    }

    function saveBlob(blob, fileName) {
        var url = URL.createObjectURL(blob);
        saveHref(url, fileName);
        setTimeout(function () { URL.revokeObjectURL(url); }, 60000);
    }

    function seconds(startedMs) {
        return Math.round((performance.now() - startedMs) / 100) / 10;
    }

    function recorderType(candidates) {
        if (typeof MediaRecorder === 'undefined') return '';
        for (var i = 0; i < candidates.length; i++) {
            if (MediaRecorder.isTypeSupported(candidates[i])) return candidates[i];
        }
        return '';
    }

    function stopRecorder(recorder) {
        return new Promise(function (resolve) {
            if (recorder.state === 'inactive') { resolve(); return; }
            recorder.addEventListener('stop', function () { resolve(); }, { once: true });
            recorder.stop();
        });
    }

    function record(stream, candidates) {
        var type = recorderType(candidates);
        var recorder = new MediaRecorder(stream, type ? { mimeType: type } : undefined);
        var chunks = [];
        recorder.ondataavailable = function (e) { if (e.data && e.data.size) chunks.push(e.data); };
        recorder.start(500);
        return { recorder: recorder, chunks: chunks, started: performance.now() };
    }

    // Stops a recording made by record() and returns {name, type, base64, durationSeconds} or null.
    async function finishRecording(rec, prefix, fallbackType) {
        await stopRecorder(rec.recorder);
        var type = baseType(rec.recorder.mimeType) || fallbackType;
        var blob = new Blob(rec.chunks, { type: type });
        if (!blob.size) return null;
        return { name: prefix + '-' + stamp() + '.' + extension(type), type: type, base64: await blobToBase64(blob), durationSeconds: seconds(rec.started) };
    }

    function stopTracks(stream) {
        if (stream) stream.getTracks().forEach(function (t) { t.stop(); });
    }

    async function userMedia(constraints) {
        if (!navigator.mediaDevices || !navigator.mediaDevices.getUserMedia) return null;
        try { return await navigator.mediaDevices.getUserMedia(constraints); } catch (e) { return null; }
    }

    function element(tag, className, text) {
        var el = document.createElement(tag);
        if (className) el.className = className;
        if (text) el.textContent = text;
        return el;
    }

    function button(text, className) {
        var b = element('button', className || 'secondary', text);
        b.type = 'button';
        return b;
    }

    function overlay(className) {
        var root = element('div', 'buzz-js-overlay ' + className);
        var panel = element('div', 'buzz-js-panel');
        root.appendChild(panel);
        document.body.appendChild(root);
        return { root: root, panel: panel };
    }

    function invoke(ref, method) {
        var args = Array.prototype.slice.call(arguments, 2);
        try {
            return Promise.resolve(ref.invokeMethodAsync.apply(ref, [method].concat(args))).catch(function () { });
        } catch (e) {
            return Promise.resolve();
        }
    }

    function pickFile(accept) {
        return new Promise(function (resolve) {
            var input = document.createElement('input');
            input.type = 'file';
            input.accept = accept;
            input.style.display = 'none';
            var done = function (file) { input.remove(); resolve(file); };
            input.addEventListener('change', function () { done(input.files && input.files[0] || null); });
            input.addEventListener('cancel', function () { done(null); });
            document.body.appendChild(input);
            input.click();
        });
    }

    function loadImage(src) {
        return new Promise(function (resolve, reject) {
            var img = new Image();
            img.onload = function () { resolve(img); };
            img.onerror = function () { reject(new Error('Bild konnte nicht gelesen werden.')); };
            img.src = src;
        });
    }

    function canvasBlob(canvas, type, quality) {
        return new Promise(function (resolve) { canvas.toBlob(resolve, type, quality); });
    }

    function loadScript(src) {
        return new Promise(function (resolve) {
            var s = document.createElement('script');
            s.src = src;
            s.onload = function () { resolve(true); };
            s.onerror = function () { s.remove(); resolve(false); };
            document.head.appendChild(s);
        });
    }

    // ---- scrolling, composer, picker placement, storage --------------------------------------

    window.buzzScroll = {
        top: function (selector) {
            document.querySelectorAll(selector).forEach(function (el) { el.scrollTop = 0; });
        },
        bottom: function (el) {
            if (el) el.scrollTop = el.scrollHeight;
        }
    };

    function growTextarea(el) {
        el.style.height = 'auto';
        el.style.height = Math.min(el.scrollHeight + 2, 160) + 'px';
    }

    window.buzzComposer = {
        resize: function (el) {
            if (!el) return;
            if (!el.buzzGrows) {
                el.buzzGrows = true;
                el.addEventListener('input', function () { growTextarea(el); });
            }
            growTextarea(el);
        },
        focus: function (el) {
            if (el) el.focus();
        },
        insert: function (el, text) {
            if (!el) return;
            var start = el.selectionStart == null ? el.value.length : el.selectionStart;
            var end = el.selectionEnd == null ? start : el.selectionEnd;
            el.setRangeText(text, start, end, 'end');
            // The textarea is bound on "input"; without this event .NET never sees the text.
            el.dispatchEvent(new Event('input', { bubbles: true }));
        }
    };

    // Enter in a textarea marked data-send-on-enter presses the send button next to it;
    // Shift+Enter keeps the line break.
    document.addEventListener('keydown', function (e) {
        var t = e.target;
        if (e.key !== 'Enter' || e.shiftKey || e.isComposing || !(t instanceof HTMLTextAreaElement) || t.dataset.sendOnEnter !== 'true') return;
        e.preventDefault();
        var scope = t.closest('footer, form, section') || document;
        var send = scope.querySelector('button[data-send-button="true"]');
        if (send && !send.disabled) {
            send.click();
            setTimeout(function () { growTextarea(t); }, 300);
        }
    });

    window.buzzReactionPicker = {
        shouldOpenDown: function (anchorId) {
            var anchor = document.getElementById(anchorId);
            if (!anchor) return false;
            var rect = anchor.getBoundingClientRect();
            var below = window.innerHeight - rect.bottom;
            return below >= 260 || below > rect.top;
        }
    };

    window.buzzStore = {
        get: function (key) {
            return window.localStorage.getItem(key);
        },
        set: function (key, value) {
            window.localStorage.setItem(key, value);
        }
    };

    // ---- clipboard, navigation, downloads ------------------------------------------------------

    function copyWithSelection(text) {
        var active = document.activeElement;
        var area = element('textarea');
        area.value = text;
        area.style.position = 'fixed';
        area.style.opacity = '0';
        document.body.appendChild(area);
        area.select();
        try { document.execCommand('copy'); } finally {
            area.remove();
            if (active && active.focus) active.focus();
        }
    }

    // The image drawn at its own size (or size x size) over white, on a new canvas.
    function onWhite(img, size) {
        var canvas = element('canvas');
        canvas.width = img.naturalWidth || size;
        canvas.height = img.naturalHeight || size;
        var ctx = canvas.getContext('2d');
        ctx.fillStyle = '#ffffff';
        ctx.fillRect(0, 0, canvas.width, canvas.height);
        ctx.drawImage(img, 0, 0, canvas.width, canvas.height);
        return canvas;
    }

    async function svgToPng(svgMarkup) {
        var url = URL.createObjectURL(new Blob([svgMarkup], { type: 'image/svg+xml' }));
        try {
            return await canvasBlob(onWhite(await loadImage(url), 300), 'image/png');
        } finally {
            URL.revokeObjectURL(url);
        }
    }

    window.buzzClipboard = {
        copy: async function (text) {
            text = text == null ? '' : String(text);
            try { await navigator.clipboard.writeText(text); } catch (e) { copyWithSelection(text); }
        },
        copyQr: async function (svgMarkup, text) {
            try {
                var png = await svgToPng(svgMarkup);
                await navigator.clipboard.write([new ClipboardItem({
                    'image/png': png,
                    'text/plain': new Blob([text || ''], { type: 'text/plain' })
                })]);
            } catch (e) {
                await window.buzzClipboard.copy(text);
            }
        }
    };

    window.buzzNavigation = {
        open: function (urls) {
            [].concat(urls || []).forEach(function (url) {
                if (url) window.open(url, '_blank', 'noopener');
            });
        }
    };

    window.buzzMedia = {
        download: function (fileName, mimeType, base64) {
            saveBlob(base64ToBlob(base64, mimeType), fileName);
        },
        downloadDataUrl: function (fileName, dataUrl) {
            saveHref(dataUrl, fileName);
        }
    };

    window.buzzDownload = {
        save: function (fileName, mimeType, base64) {
            saveBlob(base64ToBlob(base64, mimeType), fileName);
        }
    };

    // ---- sounds (generated, no audio files) ----------------------------------------------------

    var audioContext = null;
    var ringTimer = null;

    function sound() {
        var Ctx = window.AudioContext || window.webkitAudioContext;
        if (!Ctx) return null;
        if (!audioContext) audioContext = new Ctx();
        if (audioContext.state === 'suspended') audioContext.resume().catch(function () { });
        return audioContext;
    }

    function tone(ctx, frequencies, start, duration, volume) {
        frequencies.forEach(function (frequency) {
            var osc = ctx.createOscillator();
            var gain = ctx.createGain();
            osc.frequency.value = frequency;
            gain.gain.setValueAtTime(0, start);
            gain.gain.linearRampToValueAtTime(volume, start + 0.02);
            gain.gain.setValueAtTime(volume, start + duration - 0.03);
            gain.gain.linearRampToValueAtTime(0, start + duration);
            osc.connect(gain).connect(ctx.destination);
            osc.start(start);
            osc.stop(start + duration);
        });
    }

    // Browsers start audio only after a user gesture; the first click unlocks it, so a later
    // incoming call can ring.
    document.addEventListener('pointerdown', function () { try { sound(); } catch (e) { } }, { once: true, capture: true });

    window.buzzAudio = {
        ringStart: function () {
            if (ringTimer) return;
            var ring = function () {
                try {
                    var ctx = sound();
                    if (!ctx) return;
                    var t = ctx.currentTime;
                    tone(ctx, [440, 480], t, 0.4, 0.12);
                    tone(ctx, [440, 480], t + 0.6, 0.4, 0.12);
                } catch (e) { }
            };
            ring();
            ringTimer = setInterval(ring, 2500);
        },
        ringStop: function () {
            clearInterval(ringTimer);
            ringTimer = null;
        },
        sent: function () {
            try {
                var ctx = sound();
                if (!ctx) return;
                var t = ctx.currentTime;
                tone(ctx, [880], t, 0.08, 0.08);
                tone(ctx, [1320], t + 0.08, 0.1, 0.08);
            } catch (e) { }
        }
    };

    // ---- drag and drop into a chat -------------------------------------------------------------

    function draggingFiles(e) {
        return !!e.dataTransfer && Array.prototype.indexOf.call(e.dataTransfer.types || [], 'Files') >= 0;
    }

    window.buzzMediaDrop = {
        attach: function (el, ref) {
            if (!el) return;
            el.buzzDropRef = ref;
            if (el.buzzDropAttached) return;
            el.buzzDropAttached = true;
            var depth = 0;
            var hover = false;
            var setHover = function (value) {
                if (hover === value) return;
                hover = value;
                invoke(el.buzzDropRef, 'SetDragHover', value);
            };
            el.addEventListener('dragenter', function (e) {
                if (!draggingFiles(e)) return;
                e.preventDefault();
                depth++;
                setHover(true);
            });
            el.addEventListener('dragover', function (e) {
                if (!draggingFiles(e)) return;
                e.preventDefault();
                e.dataTransfer.dropEffect = 'copy';
            });
            el.addEventListener('dragleave', function (e) {
                if (!draggingFiles(e)) return;
                depth = Math.max(0, depth - 1);
                if (!depth) setHover(false);
            });
            el.addEventListener('drop', async function (e) {
                if (!draggingFiles(e)) return;
                e.preventDefault();
                depth = 0;
                var files = Array.prototype.slice.call(e.dataTransfer.files || []);
                if (!files.length) { setHover(false); return; }
                hover = false;
                var list = await Promise.all(files.map(async function (file) {
                    return { name: file.name, type: file.type, base64: await blobToBase64(file) };
                }));
                invoke(el.buzzDropRef, 'FilesDropped', list);
            });
        }
    };

    // ---- camera and microphone capture ---------------------------------------------------------

    // Shows the camera; "photo" takes a still, "video" records a clip. Cancel, or no camera,
    // gives null.
    async function capture(mode) {
        var stream = await userMedia(mode === 'video' ? { video: true, audio: true } : { video: true });
        if (!stream && mode === 'video') stream = await userMedia({ video: true });
        if (!stream) return null;
        return new Promise(function (resolve) {
            var ui = overlay('buzz-capture');
            var video = element('video', 'buzz-capture-preview');
            video.autoplay = true;
            video.muted = true;
            video.playsInline = true;
            video.srcObject = stream;
            var status = element('div', 'buzz-capture-status');
            var actions = element('div', 'buzz-js-actions');
            var main = button(mode === 'photo' ? 'Foto aufnehmen' : 'Aufnahme starten', 'primary');
            var cancel = button('Abbrechen');
            actions.append(cancel, main);
            ui.panel.append(video, status, actions);
            var rec = null;
            var finish = function (result) {
                stopTracks(stream);
                ui.root.remove();
                resolve(result);
            };
            cancel.onclick = function () {
                if (rec && rec.recorder.state !== 'inactive') rec.recorder.stop();
                finish(null);
            };
            main.onclick = async function () {
                if (mode === 'photo') {
                    main.disabled = true;
                    if (!video.videoWidth) await new Promise(function (r) { video.addEventListener('loadeddata', r, { once: true }); });
                    var canvas = element('canvas');
                    canvas.width = video.videoWidth;
                    canvas.height = video.videoHeight;
                    canvas.getContext('2d').drawImage(video, 0, 0, canvas.width, canvas.height);
                    var blob = await canvasBlob(canvas, 'image/jpeg', 0.9);
                    finish({ name: 'foto-' + stamp() + '.jpg', type: 'image/jpeg', base64: await blobToBase64(blob), durationSeconds: null });
                } else if (!rec) {
                    rec = record(stream, ['video/webm;codecs=vp8,opus', 'video/webm', 'video/mp4']);
                    main.textContent = 'Aufnahme beenden';
                    status.textContent = 'Aufnahme läuft …';
                } else {
                    main.disabled = true;
                    finish(await finishRecording(rec, 'video', 'video/webm'));
                }
            };
        });
    }

    window.buzzHiveCapture = {
        photo: function () { return capture('photo'); },
        video: function () { return capture('video'); }
    };

    var voice = null;

    window.buzzVoice = {
        start: async function () {
            if (!navigator.mediaDevices || !navigator.mediaDevices.getUserMedia || typeof MediaRecorder === 'undefined') {
                throw new Error('Sprachaufnahme wird hier nicht unterstützt.');
            }
            if (voice) { stopTracks(voice.stream); voice = null; }
            var stream = await navigator.mediaDevices.getUserMedia({ audio: true });
            voice = { stream: stream, rec: record(stream, ['audio/webm;codecs=opus', 'audio/webm', 'audio/ogg;codecs=opus', 'audio/mp4']) };
        },
        stop: async function () {
            var current = voice;
            voice = null;
            if (!current) return null;
            try {
                return await finishRecording(current.rec, 'sprachnachricht', 'audio/webm');
            } finally {
                stopTracks(current.stream);
            }
        }
    };

    // ---- pairing QR code from an image file ----------------------------------------------------

    async function qrDecoder() {
        if (!window.jsQR) await loadScript(scriptBase + 'vendor/jsQR.min.js');
        return window.jsQR || null;
    }

    window.buzzPairing = {
        scanQrFromFile: async function () {
            var file = await pickFile('image/*');
            if (!file) return null;
            var url = URL.createObjectURL(file);
            try {
                var img = await loadImage(url).catch(function () { return null; });
                if (!img) return null;
                if ('BarcodeDetector' in window) {
                    try {
                        var codes = await new window.BarcodeDetector({ formats: ['qr_code'] }).detect(img);
                        if (codes.length) return codes[0].rawValue;
                    } catch (e) { }
                }
                var decode = await qrDecoder();
                if (!decode) return null;
                var canvas = onWhite(img, 600);
                var pixels = canvas.getContext('2d').getImageData(0, 0, canvas.width, canvas.height);
                var code = decode(pixels.data, canvas.width, canvas.height);
                return code ? code.data : null;
            } finally {
                URL.revokeObjectURL(url);
            }
        }
    };

    // ---- profile image editor (square crop) ----------------------------------------------------

    window.buzzProfileImageEditor = {
        edit: async function (previewSource, fileName) {
            var img = await loadImage(previewSource);
            var type = /^data:image\/png/i.test(previewSource) ? 'image/png' : 'image/jpeg';
            var size = 320;
            var view = { zoom: 1, x: 0, y: 0 };
            var draw = function (canvas) {
                var s = canvas.width;
                var scale = Math.max(size / img.naturalWidth, size / img.naturalHeight) * view.zoom;
                var w = img.naturalWidth * scale, h = img.naturalHeight * scale;
                view.x = Math.max(-(w - size) / 2, Math.min((w - size) / 2, view.x));
                view.y = Math.max(-(h - size) / 2, Math.min((h - size) / 2, view.y));
                var k = s / size;
                var ctx = canvas.getContext('2d');
                ctx.fillStyle = '#ffffff';
                ctx.fillRect(0, 0, s, s);
                ctx.drawImage(img, (size / 2 - w / 2 + view.x) * k, (size / 2 - h / 2 + view.y) * k, w * k, h * k);
            };
            return new Promise(function (resolve) {
                var ui = overlay('buzz-image-editor');
                var canvas = element('canvas', 'buzz-image-editor-canvas');
                canvas.width = canvas.height = size;
                var zoom = element('input');
                zoom.type = 'range';
                zoom.min = '1';
                zoom.max = '4';
                zoom.step = '0.01';
                zoom.value = '1';
                zoom.setAttribute('aria-label', 'Zoom');
                zoom.oninput = function () { view.zoom = Number(zoom.value); draw(canvas); };
                var drag = null;
                canvas.onpointerdown = function (e) { drag = { x: e.clientX - view.x, y: e.clientY - view.y }; canvas.setPointerCapture(e.pointerId); };
                canvas.onpointermove = function (e) { if (!drag) return; view.x = e.clientX - drag.x; view.y = e.clientY - drag.y; draw(canvas); };
                canvas.onpointerup = function () { drag = null; };
                var actions = element('div', 'buzz-js-actions');
                var cancel = button('Abbrechen');
                var apply = button('Übernehmen', 'primary');
                actions.append(cancel, apply);
                ui.panel.append(canvas, zoom, actions);
                draw(canvas);
                cancel.onclick = function () { ui.root.remove(); resolve(null); };
                apply.onclick = async function () {
                    apply.disabled = true;
                    var out = element('canvas');
                    out.width = out.height = 512;
                    draw(out);
                    var blob = await canvasBlob(out, type, 0.92);
                    ui.root.remove();
                    var stem = String(fileName || 'profilbild').replace(/\.[^.]*$/, '') || 'profilbild';
                    resolve({ name: stem + '.' + extension(type), type: type, base64: await blobToBase64(blob) });
                };
            });
        }
    };

    // ---- calls ---------------------------------------------------------------------------------

    window.buzzCall = {
        makeLocalVideoDraggable: function (id) {
            var el = document.getElementById(id);
            if (!el || el.buzzDraggable) return;
            el.buzzDraggable = true;
            var offset = { x: 0, y: 0 };
            var drag = null;
            el.addEventListener('pointerdown', function (e) {
                drag = { x: e.clientX - offset.x, y: e.clientY - offset.y };
                el.setPointerCapture(e.pointerId);
            });
            el.addEventListener('pointermove', function (e) {
                if (!drag) return;
                offset = { x: e.clientX - drag.x, y: e.clientY - drag.y };
                el.style.transform = 'translate(' + offset.x + 'px, ' + offset.y + 'px)';
            });
            el.addEventListener('pointerup', function () { drag = null; });
            el.addEventListener('pointercancel', function () { drag = null; });
        }
    };

    var rtc = {
        ref: null, pc: null, iceServers: [], video: false,
        localHost: 'localVideoHost', remoteHost: 'remoteVideoHost',
        local: null, remote: null, remoteMainId: null, remoteScreen: null,
        screen: null, screenSender: null, showScreen: null,
        pending: [], sdpSent: false,
        audio: null, observer: null, attachQueued: false,
        speakTimer: null, meters: {}, speaking: null, silentTicks: 0, meterContext: null,
        rec: null, recognition: null, transcript: []
    };

    // Operations run one after another, so a candidate never overtakes the offer it belongs to.
    var rtcChain = Promise.resolve();
    function serial(operation) {
        var run = rtcChain.then(operation);
        rtcChain = run.catch(function () { });
        return run;
    }

    // Signals leave in order but are not awaited inside an operation, so a .NET handler that
    // calls back into buzzRtc cannot deadlock.
    var signalChain = Promise.resolve();
    function signal(type, payload) {
        var ref = rtc.ref;
        if (!ref) return;
        signalChain = signalChain.then(function () { return ref.invokeMethodAsync('Signal', type, payload); })
            .catch(function (e) { console.warn('buzzRtc: Signal', type, e); });
    }

    function iceConfig(servers) {
        return (servers || []).filter(function (s) { return s && s.urls && s.urls.length; }).map(function (s) {
            var server = { urls: s.urls };
            if (s.username != null) server.username = s.username;
            if (s.credential != null) server.credential = s.credential;
            return server;
        });
    }

    async function ensureLocalMedia(video) {
        if (!rtc.local) rtc.local = new MediaStream();
        var needAudio = !rtc.local.getAudioTracks().length;
        var needVideo = video && !rtc.local.getVideoTracks().length;
        if (!needAudio && !needVideo) return;
        var stream;
        try {
            stream = await navigator.mediaDevices.getUserMedia({ audio: needAudio, video: needVideo });
        } catch (e) {
            // Without a camera the call still goes ahead with sound.
            if (!needVideo || !needAudio) throw e;
            stream = await navigator.mediaDevices.getUserMedia({ audio: true });
        }
        stream.getTracks().forEach(function (t) { rtc.local.addTrack(t); });
    }

    function createPeerConnection() {
        var pc = new RTCPeerConnection({ iceServers: iceConfig(rtc.iceServers) });
        rtc.pc = pc;
        rtc.remote = new MediaStream();
        rtc.remoteMainId = null;
        pc.onicecandidate = function (e) {
            // Candidates found before the description left travel inside it; later ones trickle.
            if (e.candidate && rtc.pc === pc && rtc.sdpSent) signal('ice', JSON.stringify(e.candidate.toJSON()));
        };
        pc.ontrack = function (e) { onRemoteTrack(e); };
        rtc.local.getTracks().forEach(function (t) { pc.addTrack(t, rtc.local); });
        watchHosts();
        startSpeakingDetection();
        return pc;
    }

    function onRemoteTrack(e) {
        var track = e.track;
        var stream = e.streams && e.streams[0];
        if (track.kind === 'audio' && stream && !rtc.remoteMainId) rtc.remoteMainId = stream.id;
        // A video track outside the stream that carries the peer's sound is a shared screen.
        if (track.kind === 'video' && stream && rtc.remoteMainId && stream.id !== rtc.remoteMainId) {
            rtc.remoteScreen = stream;
            stream.onremovetrack = function () {
                if (!stream.getTracks().length && rtc.remoteScreen === stream) { rtc.remoteScreen = null; attachHosts(); }
            };
        } else {
            rtc.remote.addTrack(track);
            track.addEventListener('ended', function () { if (rtc.remote) rtc.remote.removeTrack(track); attachHosts(); });
            if (stream) stream.addEventListener('removetrack', function (ev) {
                if (ev.track === track && rtc.remote) { rtc.remote.removeTrack(track); attachHosts(); }
            });
        }
        attachHosts();
    }

    function gatheringDone(pc) {
        return new Promise(function (resolve) {
            if (pc.iceGatheringState === 'complete') { resolve(); return; }
            var timer = setTimeout(finish, 2000);
            function finish() {
                clearTimeout(timer);
                pc.removeEventListener('icegatheringstatechange', check);
                resolve();
            }
            function check() { if (pc.iceGatheringState === 'complete') finish(); }
            pc.addEventListener('icegatheringstatechange', check);
        });
    }

    async function sendDescription(pc, description) {
        rtc.sdpSent = false;
        await pc.setLocalDescription(description);
        await gatheringDone(pc);
        if (rtc.pc !== pc) return;
        rtc.sdpSent = true;
        signal(pc.localDescription.type, pc.localDescription.sdp);
    }

    async function makeOffer() {
        var pc = rtc.pc;
        if (!pc) return;
        await sendDescription(pc, await pc.createOffer());
    }

    async function flushCandidates() {
        var pending = rtc.pending;
        rtc.pending = [];
        for (var i = 0; i < pending.length; i++) {
            try { await rtc.pc.addIceCandidate(pending[i]); } catch (e) { }
        }
    }

    // Puts the camera on a video line that sends nothing yet, or adds one.
    async function sendCamera(pc) {
        if (rtc.local.getVideoTracks().length) return;
        var stream = await userMedia({ video: true });
        if (!stream) return;
        var track = stream.getVideoTracks()[0];
        rtc.local.addTrack(track);
        var transceiver = pc.getTransceivers().find(function (t) {
            return !t.stopped && t.receiver.track.kind === 'video' && !t.sender.track && t.sender !== rtc.screenSender;
        });
        if (transceiver) {
            await transceiver.sender.replaceTrack(track);
            if (transceiver.sender.setStreams) transceiver.sender.setStreams(rtc.local);
            transceiver.direction = 'sendrecv';
        } else {
            pc.addTrack(track, rtc.local);
        }
    }

    // The o= line names the peer's connection: another one means the peer left and joined again.
    function sessionOf(sdp) {
        var match = /^o=\S+ (\S+)/m.exec(sdp || '');
        return match && match[1];
    }

    async function acceptOffer(sdp) {
        var video = /m=video/i.test(sdp);
        var session = sessionOf(sdp);
        if (rtc.pc && rtc.remoteSession && rtc.remoteSession !== session) {
            rtc.pc.close();
            rtc.pc = rtc.screenSender = rtc.remoteScreen = null;
            rtc.pending = [];
        }
        rtc.remoteSession = session;
        if (!rtc.pc) {
            rtc.video = video;
            await ensureLocalMedia(video);
            createPeerConnection();
        }
        var pc = rtc.pc;
        if (pc.signalingState === 'have-local-offer') await pc.setLocalDescription({ type: 'rollback' });
        await pc.setRemoteDescription({ type: 'offer', sdp: sdp });
        // A peer that turns on video gets this side's camera too.
        if (video) await sendCamera(pc);
        await flushCandidates();
        await sendDescription(pc, await pc.createAnswer());
        attachHosts();
    }

    function parseCandidate(payload) {
        try { return JSON.parse(payload); } catch (e) { return null; }
    }

    // Puts the streams into their host elements; Blazor re-renders can replace a host, so this
    // runs again after every change of the page while a call is up.
    function attachVideo(hostId, stream, className) {
        var host = document.getElementById(hostId);
        if (!host) return;
        var video = host.querySelector(':scope > video.' + className);
        if (!stream || !stream.getVideoTracks().length) {
            if (video) video.remove();
            return;
        }
        if (!video) {
            video = element('video', className);
            video.autoplay = true;
            video.muted = true;
            video.playsInline = true;
            host.appendChild(video);
        }
        if (video.srcObject !== stream) {
            video.srcObject = stream;
            video.play().catch(function () { });
        }
    }

    function attachHosts() {
        attachVideo(rtc.localHost, rtc.local, 'buzz-local-video');
        attachVideo(rtc.remoteHost, rtc.remote, 'buzz-remote-video');
        var screen = rtc.showScreen === 'local' ? rtc.screen : rtc.showScreen === 'remote' ? rtc.remoteScreen : null;
        attachVideo('screenShareHost', screen, 'buzz-screen-video');
        // Sound always plays through one hidden element, with or without video hosts.
        if (rtc.remote && rtc.remote.getAudioTracks().length) {
            if (!rtc.audio) {
                rtc.audio = element('audio', 'buzz-remote-audio');
                rtc.audio.autoplay = true;
                document.body.appendChild(rtc.audio);
            }
            if (rtc.audio.srcObject !== rtc.remote) {
                rtc.audio.srcObject = rtc.remote;
                rtc.audio.play().catch(function () { });
            }
        } else if (rtc.audio) {
            rtc.audio.remove();
            rtc.audio = null;
        }
    }

    function watchHosts() {
        if (rtc.observer) return;
        rtc.observer = new MutationObserver(function () {
            if (rtc.attachQueued) return;
            rtc.attachQueued = true;
            setTimeout(function () { rtc.attachQueued = false; attachHosts(); }, 0);
        });
        rtc.observer.observe(document.body, { childList: true, subtree: true });
        attachHosts();
    }

    // Reports through Speaking(hostId) whose microphone is loudest, or null after silence.
    function startSpeakingDetection() {
        var Ctx = window.AudioContext || window.webkitAudioContext;
        if (rtc.speakTimer || !Ctx) return;
        rtc.meterContext = new Ctx();
        rtc.meterContext.resume().catch(function () { });
        rtc.speakTimer = setInterval(function () {
            var loudest = null;
            var best = 0.02;
            [[rtc.localHost, rtc.local], [rtc.remoteHost, rtc.remote]].forEach(function (entry) {
                var level = meter(entry[0], entry[1]);
                if (level > best) { best = level; loudest = entry[0]; }
            });
            // Short pauses between words keep the current speaker.
            rtc.silentTicks = loudest ? 0 : rtc.silentTicks + 1;
            if (loudest !== rtc.speaking && (loudest || rtc.silentTicks >= 3) && rtc.ref) {
                rtc.speaking = loudest;
                invoke(rtc.ref, 'Speaking', loudest);
            }
        }, 500);
    }

    function meter(hostId, stream) {
        var track = stream && stream.getAudioTracks()[0];
        if (!track || !track.enabled || track.readyState !== 'live') return 0;
        var m = rtc.meters[hostId];
        if (!m || m.track !== track) {
            if (m) m.source.disconnect();
            var source = rtc.meterContext.createMediaStreamSource(new MediaStream([track]));
            var analyser = rtc.meterContext.createAnalyser();
            analyser.fftSize = 512;
            source.connect(analyser);
            m = rtc.meters[hostId] = { track: track, source: source, analyser: analyser, data: new Float32Array(512) };
        }
        m.analyser.getFloatTimeDomainData(m.data);
        var sum = 0;
        for (var i = 0; i < m.data.length; i++) sum += m.data[i] * m.data[i];
        return Math.sqrt(sum / m.data.length);
    }

    function stopScreen() {
        if (!rtc.screen) return false;
        stopTracks(rtc.screen);
        rtc.screen = null;
        var renegotiate = false;
        if (rtc.pc && rtc.screenSender && rtc.pc.signalingState !== 'closed') {
            rtc.pc.removeTrack(rtc.screenSender);
            renegotiate = true;
        }
        rtc.screenSender = null;
        attachHosts();
        return renegotiate;
    }

    function teardown() {
        if (rtc.rec) {
            if (rtc.rec.recorder.state !== 'inactive') rtc.rec.recorder.stop();
            rtc.rec.context.close().catch(function () { });
            rtc.rec = null;
        }
        if (rtc.recognition) {
            var recognition = rtc.recognition;
            rtc.recognition = null;
            try { recognition.abort(); } catch (e) { }
        }
        if (rtc.pc) rtc.pc.close();
        rtc.pc = null;
        stopTracks(rtc.local);
        stopTracks(rtc.screen);
        rtc.local = rtc.remote = rtc.remoteScreen = rtc.screen = rtc.screenSender = rtc.remoteMainId = rtc.showScreen = rtc.remoteSession = null;
        rtc.pending = [];
        rtc.sdpSent = false;
        clearInterval(rtc.speakTimer);
        rtc.speakTimer = null;
        Object.keys(rtc.meters).forEach(function (k) { rtc.meters[k].source.disconnect(); });
        rtc.meters = {};
        if (rtc.meterContext) rtc.meterContext.close().catch(function () { });
        rtc.meterContext = null;
        rtc.speaking = null;
        if (rtc.observer) rtc.observer.disconnect();
        rtc.observer = null;
        document.querySelectorAll('video.buzz-local-video, video.buzz-remote-video, video.buzz-screen-video').forEach(function (v) { v.remove(); });
        if (rtc.audio) rtc.audio.remove();
        rtc.audio = null;
    }

    window.buzzRtc = {
        init: function (ref, video, localHostId, remoteHostId, iceServers) {
            return serial(async function () {
                teardown();
                rtc.ref = ref;
                rtc.video = !!video;
                rtc.localHost = localHostId || 'localVideoHost';
                rtc.remoteHost = remoteHostId || 'remoteVideoHost';
                rtc.iceServers = iceServers || [];
                await ensureLocalMedia(rtc.video);
                createPeerConnection();
            });
        },
        createOffer: function () {
            return serial(makeOffer);
        },
        // The callee never gets init: an offer, or a peer's "accept", creates the connection here.
        handleSignal: function (type, payload, ref, iceServers) {
            return serial(async function () {
                if (ref) rtc.ref = ref;
                if (iceServers) rtc.iceServers = iceServers;
                var kind = String(type || '').toLowerCase();
                if (kind === 'offer') {
                    await acceptOffer(payload);
                } else if (kind === 'answer') {
                    if (rtc.pc && rtc.pc.signalingState === 'have-local-offer') {
                        rtc.remoteSession = sessionOf(payload);
                        await rtc.pc.setRemoteDescription({ type: 'answer', sdp: payload });
                        await flushCandidates();
                    }
                } else if (kind === 'ice' || kind === 'candidate') {
                    var candidate = parseCandidate(payload);
                    if (!candidate) return;
                    if (rtc.pc && rtc.pc.remoteDescription) {
                        try { await rtc.pc.addIceCandidate(candidate); } catch (e) { }
                    } else {
                        rtc.pending.push(candidate);
                    }
                } else if (kind === 'accept') {
                    if (!rtc.pc) {
                        await ensureLocalMedia(rtc.video);
                        createPeerConnection();
                    }
                    await makeOffer();
                }
            });
        },
        end: function () {
            return serial(async function () { teardown(); });
        },
        // A call is running once the peer's description is in.
        inCall: function () {
            return !!(rtc.pc && rtc.pc.remoteDescription);
        },
        setMicrophoneEnabled: function (enabled) {
            if (rtc.local) rtc.local.getAudioTracks().forEach(function (t) { t.enabled = !!enabled; });
        },
        setCameraEnabled: function (enabled) {
            if (rtc.local) rtc.local.getVideoTracks().forEach(function (t) { t.enabled = !!enabled; });
        },
        upgradeToVideo: function () {
            return serial(async function () {
                rtc.video = true;
                if (!rtc.pc) return;
                await sendCamera(rtc.pc);
                attachHosts();
                await makeOffer();
            });
        },
        startRecording: function () {
            return serial(async function () {
                var Ctx = window.AudioContext || window.webkitAudioContext;
                if (rtc.rec || typeof MediaRecorder === 'undefined' || !Ctx) return;
                var context = new Ctx();
                context.resume().catch(function () { });
                var mix = context.createMediaStreamDestination();
                [rtc.local, rtc.remote].forEach(function (s) {
                    var track = s && s.getAudioTracks()[0];
                    if (track) context.createMediaStreamSource(new MediaStream([track])).connect(mix);
                });
                var picture = [rtc.remoteScreen, rtc.screen, rtc.remote, rtc.local].map(function (s) { return s && s.getVideoTracks()[0]; }).find(Boolean);
                var tracks = mix.stream.getAudioTracks();
                if (picture) tracks = tracks.concat([picture]);
                var candidates = picture ? ['video/webm;codecs=vp8,opus', 'video/webm'] : ['audio/webm;codecs=opus', 'audio/webm'];
                rtc.rec = record(new MediaStream(tracks), candidates);
                rtc.rec.context = context;
                rtc.rec.fallback = picture ? 'video/webm' : 'audio/webm';
            });
        },
        stopRecording: function () {
            return serial(async function () {
                var current = rtc.rec;
                rtc.rec = null;
                if (!current) return null;
                try {
                    return await finishRecording(current, 'buzzmeets-aufnahme', current.fallback);
                } finally {
                    current.context.close().catch(function () { });
                }
            });
        },
        startTranscript: function () {
            rtc.transcript = [];
            var Recognition = window.SpeechRecognition || window.webkitSpeechRecognition;
            if (!Recognition || rtc.recognition) return;
            var recognition = new Recognition();
            recognition.lang = 'de-DE';
            recognition.continuous = true;
            recognition.interimResults = false;
            recognition.onresult = function (e) {
                for (var i = e.resultIndex; i < e.results.length; i++) {
                    if (e.results[i].isFinal) rtc.transcript.push(e.results[i][0].transcript.trim());
                }
            };
            // Only silence restarts recognition; any other error leaves the transcript as it is.
            recognition.onerror = function (e) { if (e.error !== 'no-speech' && rtc.recognition === recognition) rtc.recognition = null; };
            recognition.onend = function () {
                if (rtc.recognition === recognition) { try { recognition.start(); } catch (e) { rtc.recognition = null; } }
            };
            rtc.recognition = recognition;
            try { recognition.start(); } catch (e) { rtc.recognition = null; }
        },
        stopTranscript: async function () {
            var recognition = rtc.recognition;
            rtc.recognition = null;
            if (recognition) {
                await new Promise(function (resolve) {
                    var timer = setTimeout(resolve, 1500);
                    recognition.addEventListener('end', function () { clearTimeout(timer); resolve(); }, { once: true });
                    try { recognition.stop(); } catch (e) { clearTimeout(timer); resolve(); }
                });
            }
            return rtc.transcript.filter(Boolean).join(' ');
        },
        startScreenShare: function () {
            return serial(async function () {
                if (rtc.screen || !navigator.mediaDevices || !navigator.mediaDevices.getDisplayMedia) return;
                var stream = await navigator.mediaDevices.getDisplayMedia({ video: true }).catch(function () { return null; });
                if (!stream) return;
                rtc.screen = stream;
                var track = stream.getVideoTracks()[0];
                // Ending the share from the browser's own bar stops it here too.
                track.addEventListener('ended', function () {
                    serial(async function () { if (rtc.screen === stream && stopScreen()) await makeOffer(); });
                });
                if (rtc.pc) {
                    rtc.screenSender = rtc.pc.addTrack(track, stream);
                    await makeOffer();
                }
                attachHosts();
            });
        },
        stopScreenShare: function () {
            return serial(async function () {
                if (stopScreen()) await makeOffer();
            });
        },
        showScreenShare: function (isLocal) {
            rtc.showScreen = isLocal ? 'local' : 'remote';
            attachHosts();
        },
        hideScreenShare: function () {
            rtc.showScreen = null;
            attachHosts();
        }
    };
})();
