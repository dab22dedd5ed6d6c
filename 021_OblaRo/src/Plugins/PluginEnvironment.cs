/*
 * Supplies the JavaScript a plugin engine runs: the Prelude script text and, by key, the embedded
 * library files. Libraries maps a case-insensitive key to a manifest resource name. LibraryNames
 * lists those keys sorted, and TryGetLibrarySource reads the matching resource into a string anew
 * on every call. The Prelude calls into a host object and fills in TextEncoder, TextDecoder,
 * crypto.getRandomValues, performance and self only where they are missing, then builds the global
 * oblaro object. Its case, media, imaging, ffmpeg and output areas are added only when the host's
 * permission list names case:read, media:read, ffmpeg:run or output:write.
 */
using System.Reflection;

namespace OblaRo.Plugins;

/// <summary>The JavaScript environment plugins run in: the <see cref="Prelude"/> that builds the
/// api over the host bridge, and the libraries a plugin may load.</summary>
public static class PluginEnvironment
{
    /// <summary>The api generation this build serves.</summary>
    public const string ApiVersion = "1.2";

    /// <summary>A library a plugin may load: its file is embedded in this assembly, under the key
    /// plugins load it by.</summary>
    private static readonly IReadOnlyDictionary<string, string> Libraries =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["pdf-lib"] = "Plugins.Libraries.pdf-lib.min.js",
            ["xlsx"]    = "Plugins.Libraries.xlsx.full.min.js",
            ["papaparse"] = "Plugins.Libraries.papaparse.min.js",
            ["dayjs"]   = "Plugins.Libraries.dayjs.min.js",
        };

    /// <summary>
    /// Builds a fresh array on each read, so a caller holding it cannot change the table, and the
    /// order does not depend on how the dictionary stores its keys. The sort uses the default
    /// string comparer, which is culture-aware; for the four keys here it gives dayjs, papaparse,
    /// pdf-lib, xlsx. Names come back spelled as the table declares them, whatever case a plugin
    /// later uses to ask for one.
    /// </summary>
    public static IReadOnlyList<string> LibraryNames =>
        Libraries.Keys.OrderBy(n => n).ToArray();

    /// <summary>
    /// Looks a key up in Libraries and, when it is found, loads that library's full JavaScript text
    /// from the assembly's embedded resources. A false result means only that the name is not in
    /// the table. A name that is in the table but has no embedded file throws instead, so an
    /// unknown library and a listed file absent from the build fail differently. Nothing is cached:
    /// each call opens and reads the resource again, so loading the same library twice costs two
    /// full reads.
    /// </summary>
    public static bool TryGetLibrarySource(string name, out string source)
    {
        // An out parameter must be set on every path, so a caller that gets false sees an empty
        // string here rather than leftover text from an earlier call.
        source = "";
        // The table's comparer is OrdinalIgnoreCase, so "XLSX" or "DayJS" find their entries. A
        // null name makes the dictionary throw ArgumentNullException rather than return false.
        if (!Libraries.TryGetValue(name, out var resource))
        {
            // The out value stays the empty string assigned above, and no resource is touched for
            // an unknown name.
            return false;
        }

        // GetManifestResourceStream returns null when the assembly holds no resource under that
        // exact name, and the ?? throw turns that into an InvalidOperationException naming the
        // resource. The two using blocks dispose the reader and then the stream, and they do so
        // even when reading throws.
        using (var stream = typeof(PluginEnvironment).Assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException($"Missing embedded resource '{resource}'."))
        using (var reader = new StreamReader(stream))
        {
            // A StreamReader given no encoding reads as UTF-8 unless the file starts with a byte
            // order mark naming another. The whole file becomes one string held in memory.
            source = reader.ReadToEnd();
            // Returning from inside both using blocks still disposes the reader and the stream
            // before the caller receives true.
            return true;
        }
    }

    /// <summary>
    /// Runs once before any plugin code. Each shim is installed only when the global is still
    /// undefined, so a native one is never replaced. Host calls hand over plain text and JSON, and
    /// j() turns the JSON back into objects. An ungranted area is never defined at all, so code
    /// checking for oblaro.ffmpeg finds it undefined instead of meeting a stub that throws. The host
    /// must answer permissions() before anything else here, because every area check reads its
    /// list.
    /// </summary>
    public const string Prelude = """
        (function (global) {
            'use strict';
            var host = __oblaroHost;

            // TextEncoder / TextDecoder are done by the HOST. As JavaScript they were a loop
            // over every character, and an interpreted loop allocates per step: encoding a
            // few hundred kilobytes of text spent the whole allocation budget of a run.
            if (typeof global.TextEncoder === 'undefined') {
                var TextEncoder = function () { this.encoding = 'utf-8'; };
                TextEncoder.prototype.encode = function (input) {
                    return host.textEncode(String(input === undefined ? '' : input));
                };
                global.TextEncoder = TextEncoder;
            }

            if (typeof global.TextDecoder === 'undefined') {
                var TextDecoder = function () { this.encoding = 'utf-8'; };
                TextDecoder.prototype.decode = function (input) {
                    if (input === undefined || input === null) { return ''; }
                    // exactly the bytes the view covers: a subarray is not its whole buffer
                    var bytes = input instanceof Uint8Array ? input
                        : input.buffer ? new Uint8Array(input.buffer, input.byteOffset, input.byteLength)
                        : new Uint8Array(input);
                    return host.textDecode(bytes);
                };
                global.TextDecoder = TextDecoder;
            }

            if (typeof global.crypto === 'undefined') { global.crypto = {}; }
            if (typeof global.crypto.getRandomValues === 'undefined') {
                global.crypto.getRandomValues = function (array) {
                    var view = array.buffer ? new Uint8Array(array.buffer, array.byteOffset, array.byteLength)
                        : new Uint8Array(array);
                    var bytes = host.randomBytes(view.length);
                    for (var i = 0; i < view.length; i++) { view[i] = bytes[i]; }
                    return array;
                };
            }

            if (typeof global.performance === 'undefined') {
                global.performance = { now: function () { return host.now(); } };
            }

            if (typeof global.self === 'undefined') { global.self = global; }

            function j(json) { return JSON.parse(json); }

            // Console completion support: enumerate a value's members (own + prototype chain;
            // Object() boxing makes primitives work). Descriptor-based — never invokes getters.
            global.__oblaroComplete = function (value) {
                if (value === null || value === undefined) { return '[]'; }
                var kinds = {};
                var obj = Object(value);
                var depth = 0;
                while (obj !== null && depth < 12) {
                    var names = Object.getOwnPropertyNames(obj);
                    for (var i = 0; i < names.length; i++) {
                        var name = names[i];
                        if (name === '__proto__' || kinds[name] !== undefined) { continue; }
                        var kind = 'property';
                        try {
                            var d = Object.getOwnPropertyDescriptor(obj, name);
                            if (d && typeof d.value === 'function') { kind = 'function'; }
                        } catch (e) { }
                        kinds[name] = kind;
                    }
                    obj = Object.getPrototypeOf(obj);
                    depth++;
                }
                var out = [];
                for (var key in kinds) { out.push({ name: key, kind: kinds[key] }); }
                return JSON.stringify(out);
            };

            // the api surface mirrors the session's granted permissions: an ungranted area
            // is ABSENT (browser-extension semantics), and the bridge enforces regardless
            var permissions = j(host.permissions());
            function granted(permission) { return permissions.indexOf(permission) >= 0; }

            // wherever the api takes an id or a barcode, a record does as well: its id is used
            function ref(record) {
                return record !== null && typeof record === 'object' && record.id !== undefined
                    ? String(record.id) : String(record);
            }

            // --- tools: always there, no permission ---
            global.oblaro = {
                apiVersion: host.apiVersion(),
                permissions: permissions,
                lib: {
                    load: function (name) { host.libLoad(String(name)); },
                    available: function () { return j(host.libAvailable()); }
                },
                zip: {
                    create: function () {
                        var handle = host.zipCreate();
                        var zip = {
                            add: function (name, content) {
                                if (typeof content === 'string') {
                                    host.zipAddText(handle, String(name), content);
                                } else {
                                    host.zipAddBytes(handle, String(name), content);
                                }
                                return zip;
                            },
                            toBytes: function () { return host.zipToBytes(handle); }
                        };
                        return zip;
                    }
                },
                progress: function (fraction, message) {
                    host.progress(Number(fraction) || 0, message === undefined || message === null ? null : String(message));
                },
                base64: {
                    encode: function (bytes) { return host.base64Encode(bytes); },
                    decode: function (text) { return host.base64Decode(String(text)); }
                }
            };

            // --- oblaro.case: the open case's records. Every collection has the same verbs:
            // all() for top-level records, get(record) for one (or null), for<Parent>(record)
            // for a parent's ---
            if (granted('case:read')) {
                global.oblaro.case = {
                    info: function () { return j(host.caseInfo()); },
                    get: function (record) { return j(host.caseGet(ref(record))); },
                    depositions: {
                        all: function () { return j(host.caseDepositionsAll()); },
                        get: function (record) { return j(host.caseDepositionsGet(ref(record))); }
                    },
                    segments: {
                        get: function (record) { return j(host.caseSegmentsGet(ref(record))); },
                        forDeposition: function (deposition) { return j(host.caseSegmentsForDeposition(ref(deposition))); }
                    },
                    designations: {
                        all: function () { return j(host.caseDesignationsAll()); },
                        get: function (record) { return j(host.caseDesignationsGet(ref(record))); },
                        forDeposition: function (deposition) { return j(host.caseDesignationsForDeposition(ref(deposition))); },
                        forScript: function (script) { return j(host.caseDesignationsForScript(ref(script))); }
                    },
                    scripts: {
                        all: function () { return j(host.caseScriptsAll()); },
                        get: function (record) { return j(host.caseScriptsGet(ref(record))); }
                    },
                    scenes: {
                        get: function (record) { return j(host.caseScenesGet(ref(record))); },
                        forScript: function (script) { return j(host.caseScenesForScript(ref(script))); },
                        forDeposition: function (deposition) { return j(host.caseScenesForDeposition(ref(deposition))); }
                    },
                    documents: {
                        all: function () { return j(host.caseDocumentsAll()); },
                        get: function (record) { return j(host.caseDocumentsGet(ref(record))); }
                    },
                    pages: {
                        get: function (record) { return j(host.casePagesGet(ref(record))); },
                        forDocument: function (document) { return j(host.casePagesForDocument(ref(document))); }
                    },
                    clips: {
                        all: function () { return j(host.caseClipsAll()); },
                        get: function (record) { return j(host.caseClipsGet(ref(record))); },
                        forSegment: function (segment) { return j(host.caseClipsForSegment(ref(segment))); }
                    },
                    highlighters: {
                        all: function () { return j(host.caseHighlightersAll()); }
                    },
                    missingMedia: function () { return j(host.caseMissingMedia()); },
                    find: function (query, options) {
                        return j(host.caseFind(String(query === undefined || query === null ? '' : query),
                            options === undefined || options === null ? null : JSON.stringify(options)));
                    }
                };
            }

            if (granted('media:read')) {
                // --- oblaro.media: the files behind the records, and what is read out of them ---
                global.oblaro.media = {
                    file: function (record) { return j(host.mediaFile(ref(record))); },
                    bytes: function (record) { return host.mediaBytes(ref(record)); },
                    read: function (record, offset, length) {
                        return host.mediaRead(ref(record), Number(offset) || 0, Number(length) || 0);
                    },
                    transcript: function (record) { return j(host.mediaTranscript(ref(record))); },
                    transcriptLines: function (designation) { return j(host.mediaTranscriptLines(ref(designation))); }
                };

                // --- oblaro.imaging: pictures of records ---
                global.oblaro.imaging = {
                    render: function (record, options) {
                        var info = j(host.imagingRender(ref(record),
                            options === undefined || options === null ? null : JSON.stringify(options)));
                        return { bytes: host.imagingTakeBytes(), width: info.width, height: info.height, format: info.format };
                    }
                };
            }

            if (granted('ffmpeg:run')) {
                global.oblaro.ffmpeg = {
                    run: function (record, args, outputFilename) {
                        var list = Array.isArray(args) ? args.map(String) : [];
                        return j(host.ffmpegRun(ref(record), JSON.stringify(list), String(outputFilename)));
                    }
                };
            }

            if (granted('output:write')) {
                global.oblaro.output = {
                    save: function (filename, bytes, open) { return host.outputSave(filename, bytes, !!open); },
                    saveText: function (filename, text, open) { return host.outputSaveText(filename, String(text), !!open); }
                };
            }
        })(globalThis);
        """;
}
