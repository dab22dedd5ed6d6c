/*
 * Runs the macOS on-device text recognizer by talking to the Objective-C runtime directly.
 * Functions from libobjc are bound as typed delegates, selectors are registered in static
 * initializers, and the Vision and Foundation class pointers are resolved lazily by Probe under a
 * lock. RecognizeText calls Probe first, then builds a recognition request and an image handler,
 * performs the request inside an autorelease pool, and turns each observation's top candidate into
 * a Line. WordBoxes gives each line per-word boxes, falling back to Share's proportional split of
 * the line box. Describe and Utf8 turn NSError and NSString results into .NET strings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace OblaRo.Interop;

/// <summary>
/// Bindings for the macOS <c>Vision</c> framework's on-device text recognition
/// (<c>VNRecognizeTextRequest</c>) — the platform's OCR engine. Everything is resolved at run
/// time with <c>dlsym</c>, so the binary builds and loads on systems without Vision: every
/// entry point probes first and reports unavailability rather than failing to load.
/// </summary>
internal static class Vision
{
    /// <summary>
    /// Only the runtime entry points come from libobjc; the Vision path is used just by Probe to
    /// load the framework so its classes can be looked up by name.
    /// </summary>
    private const string LibObjC = "/usr/lib/libobjc.A.dylib";
    private const string Lib = "/System/Library/Frameworks/Vision.framework/Vision";

    /// <summary>VNRequestTextRecognitionLevelAccurate = 0.</summary>
    public const nint RecognitionLevelAccurate = 0;
    /// <summary>VNRequestTextRecognitionLevelFast = 1.</summary>
    public const nint RecognitionLevelFast = 1;

    // ---- Objective-C runtime ----
    private delegate nint LookupFn([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    /// <summary>
    /// Each delegate is one call signature for objc_msgSend, which takes whatever arguments the
    /// selector expects, so the same symbol is bound once per signature and the delegate type fixes
    /// how arguments and the return value are marshalled.
    /// </summary>
    private delegate nint MsgSendFn(nint receiver, nint selector);
    private delegate nint MsgSendPtrFn(nint receiver, nint selector, nint arg);
    private delegate nint MsgSendPtrPtrFn(nint receiver, nint selector, nint arg1, nint arg2);
    private delegate void MsgSendSetIntFn(nint receiver, nint selector, nint value);
    /// <summary>
    /// Objective-C BOOL is one byte, so flags go across as 0 or 1.
    /// </summary>
    private delegate void MsgSendSetBoolFn(nint receiver, nint selector, byte value);
    /// <summary>
    /// performRequests:error: returns BOOL and writes an NSError pointer through its out argument
    /// when it fails.
    /// </summary>
    private delegate byte MsgSendPerformFn(nint receiver, nint selector, nint requests, out nint error);
    private delegate nuint MsgSendCountFn(nint receiver, nint selector);
    private delegate nint MsgSendIndexFn(nint receiver, nint selector, nuint index);
    private delegate float MsgSendFloatFn(nint receiver, nint selector);
    private delegate CG.CGRect MsgSendRectFn(nint receiver, nint selector);
    private delegate nint MsgSendRangeFn(nint receiver, nint selector, NSRange range, out nint error);
    private delegate void MsgSendVoidFn(nint receiver, nint selector);
    private delegate nint PoolPushFn();
    private delegate void PoolPopFn(nint pool);

    /// <summary>
    /// Matches Foundation's NSRange layout of two pointer-sized unsigned fields, so it can be
    /// passed by value to boundingBoxForRange:error:.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NSRange
    {
        public nuint Location;
        public nuint Length;
    }

    /// <summary>
    /// Static field initializers run in declaration order, so these delegates are bound before the
    /// selector fields below call _registerSel.
    /// </summary>
    private static readonly LookupFn _getClass = Dlsym.Function<LookupFn>(LibObjC, "objc_getClass");
    private static readonly LookupFn _registerSel = Dlsym.Function<LookupFn>(LibObjC, "sel_registerName");
    private static readonly MsgSendFn _msgSend = Dlsym.Function<MsgSendFn>(LibObjC, "objc_msgSend");
    private static readonly MsgSendPtrFn _msgSendPtr = Dlsym.Function<MsgSendPtrFn>(LibObjC, "objc_msgSend");
    private static readonly MsgSendPtrPtrFn _msgSendPtrPtr = Dlsym.Function<MsgSendPtrPtrFn>(LibObjC, "objc_msgSend");
    private static readonly MsgSendSetIntFn _msgSendSetInt = Dlsym.Function<MsgSendSetIntFn>(LibObjC, "objc_msgSend");
    private static readonly MsgSendSetBoolFn _msgSendSetBool = Dlsym.Function<MsgSendSetBoolFn>(LibObjC, "objc_msgSend");
    private static readonly MsgSendPerformFn _msgSendPerform = Dlsym.Function<MsgSendPerformFn>(LibObjC, "objc_msgSend");
    private static readonly MsgSendCountFn _msgSendCount = Dlsym.Function<MsgSendCountFn>(LibObjC, "objc_msgSend");
    private static readonly MsgSendIndexFn _msgSendIndex = Dlsym.Function<MsgSendIndexFn>(LibObjC, "objc_msgSend");
    private static readonly MsgSendFloatFn _msgSendFloat = Dlsym.Function<MsgSendFloatFn>(LibObjC, "objc_msgSend");
    private static readonly MsgSendRectFn _msgSendRect = Dlsym.Function<MsgSendRectFn>(LibObjC, "objc_msgSend");
    private static readonly MsgSendRangeFn _msgSendRange = Dlsym.Function<MsgSendRangeFn>(LibObjC, "objc_msgSend");
    private static readonly MsgSendVoidFn _msgSendVoid = Dlsym.Function<MsgSendVoidFn>(LibObjC, "objc_msgSend");
    private static readonly PoolPushFn _poolPush = Dlsym.Function<PoolPushFn>(LibObjC, "objc_autoreleasePoolPush");
    private static readonly PoolPopFn _poolPop = Dlsym.Function<PoolPopFn>(LibObjC, "objc_autoreleasePoolPop");

    /// <summary>
    /// sel_registerName returns the same selector for the same name, so each is registered once for
    /// the process and reused on every call.
    /// </summary>
    private static readonly nint _selAlloc = _registerSel("alloc");
    private static readonly nint _selInit = _registerSel("init");
    private static readonly nint _selRelease = _registerSel("release");
    private static readonly nint _selInitWithCGImage = _registerSel("initWithCGImage:options:");
    private static readonly nint _selSetRecognitionLevel = _registerSel("setRecognitionLevel:");
    private static readonly nint _selSetUsesLanguageCorrection = _registerSel("setUsesLanguageCorrection:");
    private static readonly nint _selPerformRequests = _registerSel("performRequests:error:");
    private static readonly nint _selResults = _registerSel("results");
    private static readonly nint _selCount = _registerSel("count");
    private static readonly nint _selObjectAtIndex = _registerSel("objectAtIndex:");
    private static readonly nint _selTopCandidates = _registerSel("topCandidates:");
    private static readonly nint _selString = _registerSel("string");
    private static readonly nint _selConfidence = _registerSel("confidence");
    private static readonly nint _selBoundingBox = _registerSel("boundingBox");
    private static readonly nint _selBoundingBoxForRange = _registerSel("boundingBoxForRange:error:");
    private static readonly nint _selUtf8String = _registerSel("UTF8String");
    private static readonly nint _selArrayWithObject = _registerSel("arrayWithObject:");
    private static readonly nint _selDictionary = _registerSel("dictionary");
    private static readonly nint _selLocalizedDescription = _registerSel("localizedDescription");

    /// <summary>
    /// Guards the probe state below; the class pointers are only meaningful once _probed is set and
    /// _unavailable is null.
    /// </summary>
    private static readonly object _gate = new();
    private static bool _probed;
    private static nint _requestClass;
    private static nint _handlerClass;
    private static nint _nsArray;
    private static nint _nsDictionary;
    private static string? _unavailable;

    /// <summary>Probes once and returns null when Vision is usable, otherwise the reason.</summary>
    public static string? Probe()
    {
        lock (_gate)
        {
            if (_probed)
                return _unavailable;
            // Set before the attempt, so a failed probe is remembered and later calls return the
            // same reason without retrying.
            _probed = true;

            try
            {
                // Confirm the framework itself is present (dlopen it so its classes are registered).
                Dlsym.Address(Lib, "OBJC_CLASS_$_VNRecognizeTextRequest");

                // objc_getClass returns zero for a name that is not registered, which the check
                // below turns into an unavailability reason.
                _requestClass = _getClass("VNRecognizeTextRequest");
                _handlerClass = _getClass("VNImageRequestHandler");
                _nsArray = _getClass("NSArray");
                _nsDictionary = _getClass("NSDictionary");

                if (_requestClass == nint.Zero || _handlerClass == nint.Zero
                    || _nsArray == nint.Zero || _nsDictionary == nint.Zero)
                {
                    _unavailable = "The Vision framework's text recognition classes were not found.";
                }
            }
            catch (Exception exception)
            {
                // Any failure to resolve the framework becomes the reason string instead of
                // propagating.
                _unavailable = "The Vision framework could not be loaded: " + exception.Message;
            }
            return _unavailable;
        }
    }

    /// <summary>
    /// One line of recognized text, with its confidence and Vision's normalized bounding box.
    /// Each line queries its candidate for a range box per word, so a caller can place
    /// individual runs inside a line without re-deriving glyph geometry.
    /// </summary>
    public sealed record Line(string Text, float Confidence, CG.CGRect Box,
        IReadOnlyList<(string Text, CG.CGRect Box)> Words);

    /// <summary>Recognizes the text in <paramref name="cgImage" />.</summary>
    public static IReadOnlyList<Line> RecognizeText(nint cgImage, nint level, bool languageCorrection)
    {
        // Unlike Probe, this throws when Vision is unusable instead of returning an empty list.
        string? unavailable = Probe();
        if (unavailable != null)
            throw new InvalidOperationException(unavailable);

        // Pushed before any object is created so the autoreleased objects made below (options,
        // request array, results, strings) stay alive until the pool is popped in the finally
        // block.
        nint pool = _poolPush();
        nint request = nint.Zero;
        nint handler = nint.Zero;
        try
        {
            // [[VNRecognizeTextRequest alloc] init]
            request = _msgSend(_msgSend(_requestClass, _selAlloc), _selInit);
            if (request == nint.Zero)
                throw new InvalidOperationException("VNRecognizeTextRequest could not be created.");

            // The level is passed through unchanged; RecognitionLevelAccurate and
            // RecognitionLevelFast are the values the request accepts.
            _msgSendSetInt(request, _selSetRecognitionLevel, level);
            _msgSendSetBool(request, _selSetUsesLanguageCorrection, languageCorrection ? (byte)1 : (byte)0);

            // A class factory such as dictionary returns an autoreleased object, so it is not
            // released explicitly; the pool frees it.
            nint options = _msgSend(_nsDictionary, _selDictionary);   // @{}
            // The handler is owned like the request and released in the finally block.
            handler = _msgSendPtrPtr(_msgSend(_handlerClass, _selAlloc), _selInitWithCGImage, cgImage, options);
            if (handler == nint.Zero)
                throw new InvalidOperationException("VNImageRequestHandler could not be created for the image.");

            nint requestArray = _msgSendPtr(_nsArray, _selArrayWithObject, request);
            nint error = nint.Zero;
            // A NO result means failure; the error object is autoreleased, so it is described
            // here, before the pool is popped.
            if (_msgSendPerform(handler, _selPerformRequests, requestArray, out error) == 0)
                throw new InvalidOperationException("Text recognition failed: " + Describe(error));

            // Results are read from the request after performRequests returns, not from the
            // handler.
            nint observations = _msgSend(request, _selResults);
            List<Line> lines = [];
            if (observations != nint.Zero)
            {
                nuint observationCount = _msgSendCount(observations, _selCount);
                for (nuint observation = 0; observation < observationCount; observation++)
                {
                    nint obj = _msgSendIndex(observations, _selObjectAtIndex, observation);
                    // Asks for at most one candidate; an observation with none is skipped.
                    nint topCandidates = _msgSendIndex(obj, _selTopCandidates, 1);
                    if (topCandidates == nint.Zero || _msgSendCount(topCandidates, _selCount) == 0)
                        continue;

                    nint candidate = _msgSendIndex(topCandidates, _selObjectAtIndex, (nuint)0);
                    // Blank lines are dropped, so every returned Line has at least one
                    // non-whitespace character and therefore at least one word.
                    string? text = Utf8(_msgSend(candidate, _selString));
                    if (string.IsNullOrWhiteSpace(text))
                        continue;

                    float confidence = _msgSendFloat(candidate, _selConfidence);
                    CG.CGRect normalized = _msgSendRect(obj, _selBoundingBox);

                    lines.Add(new Line(text!, confidence, normalized,
                        WordBoxes(candidate, text!, normalized)));
                }
            }
            return lines;
        }
        finally
        {
            // Both owned objects are released before the pool is popped, and the pool is popped
            // last even when recognition throws.
            if (handler != nint.Zero) _msgSendVoid(handler, _selRelease);
            if (request != nint.Zero) _msgSendVoid(request, _selRelease);
            _poolPop(pool);
        }
    }

    /// <summary>
    /// One box per whitespace-delimited word, queried from the candidate for the word's range;
    /// the range's start is located by scanning, so repeated words get distinct boxes. When the
    /// query yields nothing the word's box is the line's, split proportionally by length.
    /// </summary>
    private static List<(string Text, CG.CGRect Box)> WordBoxes(nint candidate, string text, CG.CGRect lineBox)
    {
        List<(string, CG.CGRect)> words = [];
        // A single cursor walks the text, alternately skipping whitespace and consuming a word, so
        // each word's start offset is its true position even when the same word repeats.
        int position = 0;
        while (position < text.Length)
        {
            while (position < text.Length && char.IsWhiteSpace(text[position]))
                position++;
            int start = position;
            while (position < text.Length && !char.IsWhiteSpace(text[position]))
                position++;
            // Only reached when trailing whitespace ran to the end of the text, so there is no
            // further word.
            if (position == start)
                break;

            string word = text[start..position];
            // Offsets are .NET UTF-16 indexes, which match NSString's character indexing, so the
            // range addresses the same characters Vision recognized.
            var range = new NSRange { Location = (nuint)start, Length = (nuint)(position - start) };

            // The error is discarded; a zero result simply selects the proportional fallback.
            nint rect = _msgSendRange(candidate, _selBoundingBoxForRange, range, out _);
            // Example of the fallback: for text "ab cd" (5 chars) and a line box at X 0.1 with
            // width 0.5, the word "cd" (start 3, length 2) gets X 0.1 + 0.5·3/5 = 0.4 and width
            // 0.5·2/5 = 0.2.
            CG.CGRect box = rect != nint.Zero ? _msgSendRect(rect, _selBoundingBox) : Share(lineBox, text.Length, start, position - start);

            words.Add((word, box));
        }
        return words;
    }

    private static CG.CGRect Share(CG.CGRect line, int totalChars, int start, int length)
    {
        // Avoids dividing by zero; the whole line box is returned instead.
        if (totalChars <= 0)
            return line;
        // Offset from the line's left edge in proportion to the word's start; Y and height are
        // kept from the line.
        double width = line.Width * start / totalChars;
        return new CG.CGRect(line.X + width, line.Y, line.Width * length / totalChars, line.Height);
    }

    private static string Describe(nint nsError)
    {
        // A failure reported without an NSError still produces a message.
        if (nsError == nint.Zero)
            return "unknown error";
        return Utf8(_msgSend(nsError, _selLocalizedDescription)) ?? "unknown error";
    }

    private static string? Utf8(nint nsString)
    {
        if (nsString == nint.Zero)
            return null;
        // UTF8String's buffer belongs to the NSString and can be freed with the pool, so it is
        // copied into a .NET string here, while RecognizeText's pool is still alive.
        nint utf8 = _msgSend(nsString, _selUtf8String);
        return utf8 == nint.Zero ? null : Marshal.PtrToStringUTF8(utf8);
    }
}
