/*
 * Binds CoreFoundation functions by symbol lookup and wraps them in helpers that create CF
 * strings, URLs, data, numbers and dictionaries and turn CF strings, data and numbers back into
 * managed values. Each native function is resolved once into a static delegate field when the
 * class is first used, and the public methods call through those fields. Objects returned by
 * Create or Copy calls are owned by the caller and must be balanced with CFRelease, while Get
 * results are borrowed. Url, UrlToPath and BundleInfoStrings keep this rule themselves with
 * try/finally, so their temporaries are released even when a later step throws.
 */
using System.Runtime.InteropServices;
using System.Text;
using static OblaRo.Interop.Dlsym;


#pragma warning disable CA1416


namespace OblaRo.Interop;


/// <summary>CoreFoundation primitives needed by the MacOs platform: strings, URLs, data, numbers, and dictionaries.</summary>
internal static class CF
{
   const string Lib = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

   /// <summary>
   /// Type code passed to CFNumberCreate and CFNumberGetValue; it is nint because the delegates
   /// take the number type as a pointer-sized value.
   /// </summary>
   public const nint kCFNumberIntType = 9;
   public const int kCFURLPOSIXPathStyle = 0;
   const uint kCFStringEncodingUTF8 = 0x08000100;


   /// <summary>
   /// The shared true object is read as a value, whereas the two callback tables are taken as
   /// symbol addresses because CFDictionaryCreate expects pointers to those structures.
   /// </summary>
   public static readonly nint kCFBooleanTrue = Dlsym.Constant(Lib, "kCFBooleanTrue");
   public static readonly nint kCFTypeDictionaryKeyCallBacks = Dlsym.Address(Lib, "kCFTypeDictionaryKeyCallBacks");
   public static readonly nint kCFTypeDictionaryValueCallBacks = Dlsym.Address(Lib, "kCFTypeDictionaryValueCallBacks");

   /// <summary>
   /// Every field below is set during type initialization, so the first use of CF performs all of
   /// these lookups at once.
   /// </summary>
   static readonly ReleaseFn _release = Dlsym.Function<ReleaseFn>(Lib, "CFRelease");
   static readonly StringCreateFn _stringCreate = Dlsym.Function<StringCreateFn>(Lib, "CFStringCreateWithCString");
   static readonly UrlCreateFn _urlCreate = Dlsym.Function<UrlCreateFn>(Lib, "CFURLCreateWithFileSystemPath");
   static readonly DataCreateFn _dataCreate = Dlsym.Function<DataCreateFn>(Lib, "CFDataCreate");
   static readonly DataCreateMutableFn _dataCreateMutable = Dlsym.Function<DataCreateMutableFn>(Lib, "CFDataCreateMutable");
   static readonly DataGetLengthFn _dataGetLength = Dlsym.Function<DataGetLengthFn>(Lib, "CFDataGetLength");
   static readonly DataGetBytePtrFn _dataGetBytePtr = Dlsym.Function<DataGetBytePtrFn>(Lib, "CFDataGetBytePtr");
   static readonly NumberCreateFn _numberCreate = Dlsym.Function<NumberCreateFn>(Lib, "CFNumberCreate");
   static readonly NumberGetValueFn _numberGetValue = Dlsym.Function<NumberGetValueFn>(Lib, "CFNumberGetValue");
   static readonly DictionaryCreateFn _dictionaryCreate = Dlsym.Function<DictionaryCreateFn>(Lib, "CFDictionaryCreate");
   static readonly DictionaryGetValueFn _dictionaryGetValue = Dlsym.Function<DictionaryGetValueFn>(Lib, "CFDictionaryGetValue");
   static readonly GetTypeIDFn _getTypeID = Dlsym.Function<GetTypeIDFn>(Lib, "CFGetTypeID");
   static readonly TypeIDFn _stringGetTypeID = Dlsym.Function<TypeIDFn>(Lib, "CFStringGetTypeID");
   static readonly TypeIDFn _dataGetTypeID = Dlsym.Function<TypeIDFn>(Lib, "CFDataGetTypeID");
   static readonly StringGetCStringFn _stringGetCString = Dlsym.Function<StringGetCStringFn>(Lib, "CFStringGetCString");
   static readonly StringGetLengthFn _stringGetLength = Dlsym.Function<StringGetLengthFn>(Lib, "CFStringGetLength");
   static readonly TypeIDFn _numberGetTypeID = Dlsym.Function<TypeIDFn>(Lib, "CFNumberGetTypeID");
   static readonly UrlCreateWithStringFn _urlCreateWithString = Dlsym.Function<UrlCreateWithStringFn>(Lib, "CFURLCreateWithString");
   static readonly UrlCopyFileSystemPathFn _urlCopyFileSystemPath = Dlsym.Function<UrlCopyFileSystemPathFn>(Lib, "CFURLCopyFileSystemPath");
   static readonly BundleCreateFn _bundleCreate = Dlsym.Function<BundleCreateFn>(Lib, "CFBundleCreate");
   static readonly BundleGetValueForInfoDictionaryKeyFn _bundleGetValueForInfoDictionaryKey = Dlsym.Function<BundleGetValueForInfoDictionaryKeyFn>(Lib, "CFBundleGetValueForInfoDictionaryKey");


   /// <summary>
   /// Appends a terminating nul because the native call reads a C string, and passes zero to select
   /// the default allocator. The caller owns the returned CFString and must release it.
   /// </summary>
   public static nint String(string s) =>
      _stringCreate(nint.Zero, Encoding.UTF8.GetBytes(s + "\0"), kCFStringEncodingUTF8);


   public static void CFRelease(nint cf) => _release(cf);


   public static nint CFURLCreateWithFileSystemPath(nint allocator, nint filePath, int pathStyle, bool isDirectory) =>
      _urlCreate(allocator, filePath, pathStyle, (byte)(isDirectory ? 1 : 0));


   /// <summary>
   /// length is the number of bytes read from the start of bytes, so it must not exceed the array's
   /// length.
   /// </summary>
   public static nint CFDataCreate(nint allocator, byte[] bytes, nint length) => _dataCreate(allocator, bytes, length);

   public static nint CFDataCreateMutable(nint allocator, nint capacity) => _dataCreateMutable(allocator, capacity);

   public static nint CFDataGetLength(nint data) => _dataGetLength(data);

   /// <summary>
   /// The pointer is borrowed from data and is only valid while that object is alive and unchanged.
   /// </summary>
   public static nint CFDataGetBytePtr(nint data) => _dataGetBytePtr(data);

   public static nint CFNumberCreate(nint allocator, nint type, ref int value) => _numberCreate(allocator, type, ref value);

   /// <summary>
   /// The native Boolean is one byte, so any nonzero result counts as success; it reports failure
   /// when the stored value can't be represented exactly as the requested type.
   /// </summary>
   public static bool CFNumberGetValue(nint number, nint type, ref int value) => _numberGetValue(number, type, ref value) != 0;

   /// <summary>
   /// keys and values must each hold count entries; with the CFType callback tables the dictionary
   /// retains its keys and values, so callers may release their own references afterwards.
   /// </summary>
   public static nint CFDictionaryCreate(nint allocator, nint[] keys, nint[] values, nint count, nint keyCallBacks, nint valueCallBacks) => _dictionaryCreate(allocator, keys, values, count, keyCallBacks, valueCallBacks);

   public static nint CFDictionaryGetValue(nint dictionary, nint key) => _dictionaryGetValue(dictionary, key);

   /// <summary>
   /// The zero check comes first so CFGetTypeID is never called on a null reference; IsData and
   /// IsNumber use the same guard.
   /// </summary>
   public static bool IsString(nint cf) => cf != nint.Zero && _getTypeID(cf) == _stringGetTypeID();

   public static bool IsData(nint cf) => cf != nint.Zero && _getTypeID(cf) == _dataGetTypeID();

   public static bool IsNumber(nint cf) => cf != nint.Zero && _getTypeID(cf) == _numberGetTypeID();

   public static int? NumberToInt32(nint cfNumber)
   {
      // Null or non-number input yields null instead of reading an object of another type.
      if (!IsNumber(cfNumber)) return null;

      var value = 0;
      // A CFNumber holding 42 returns 42, while a conversion that CF reports as inexact returns
      // null.
      return CFNumberGetValue(cfNumber, kCFNumberIntType, ref value) ? value : null;
   }


   /// <summary>Creates a CFURL from an absolute URL string.</summary>
   public static nint Url(string absoluteUrl)
   {
      // The temporary CFString is released in the finally block whether or not URL creation
      // succeeds; the caller owns the returned CFURL.
      var urlString = String(absoluteUrl);

      try { return _urlCreateWithString(nint.Zero, urlString, nint.Zero); }
      finally { CFRelease(urlString); }
   }


   public static string? UrlToPath(nint cfUrl)
   {
      if (cfUrl == nint.Zero) return null;

      // A Copy call, so the returned CFString is owned here and released once it has been
      // converted.
      var path = _urlCopyFileSystemPath(cfUrl, kCFURLPOSIXPathStyle);
      if (path == nint.Zero) return null;

      try { return StringToManaged(path); }
      finally { CFRelease(path); }
   }


   /// <summary>Reads string-valued keys from a bundle directory's Info.plist, returning null for anything absent.</summary>
   public static string?[] BundleInfoStrings(string bundlePath, params string[] keys)
   {
      // A slot stays null for each key whose lookup fails, and early exits return the array
      // all-null, so index i always matches keys[i].
      var values = new string?[keys.Length];

      var pathString = String(bundlePath);
      var bundleUrl = CFURLCreateWithFileSystemPath(nint.Zero, pathString, kCFURLPOSIXPathStyle, true);
      // The path string is only needed to build the URL, so it is released before any step that
      // can return early.
      CFRelease(pathString);
      if (bundleUrl == nint.Zero) return values;

      try
      {
         // The nested try/finally blocks release the bundle before its URL, in reverse order of
         // creation.
         var bundle = _bundleCreate(nint.Zero, bundleUrl);
         if (bundle == nint.Zero) return values;

         try
         {
            for (var i = 0; i < keys.Length; i++)
            {
               var key = String(keys[i]);
               // The lookup is a Get call, so its result is borrowed and not released; values that
               // are not strings, such as numbers, map to null through the type check in
               // StringToManaged.
               try { values[i] = StringToManaged(_bundleGetValueForInfoDictionaryKey(bundle, key)); }
               finally { CFRelease(key); }
            }
         }
         finally { CFRelease(bundle); }
      }
      finally { CFRelease(bundleUrl); }

      return values;
   }


   public static string? StringToManaged(nint cfString)
   {
      if (!IsString(cfString)) return null;

      // Worst case 4 bytes per UTF-8 codepoint, plus one for the terminating nul: this is generous rather than exact.
      var buffer = new byte[(int)_stringGetLength(cfString) * 4 + 1];
      // Fails when the buffer is too small or the text can't be encoded as UTF-8, and both cases
      // give null. For a 3-unit string the buffer is 13 bytes, and the nul search below trims the
      // unused tail.
      if (_stringGetCString(cfString, buffer, buffer.Length, kCFStringEncodingUTF8) == 0) return null;

      var nul = Array.IndexOf(buffer, (byte)0);
      return Encoding.UTF8.GetString(buffer, 0, nul < 0 ? buffer.Length : nul);
   }


   public static byte[]? DataToBytes(nint cfData)
   {
      // Non-data input gives null while an empty CFData gives an empty array; Math.Max keeps a
      // negative length from reaching the array size.
      if (!IsData(cfData)) return null;

      var length = (int)_dataGetLength(cfData);
      var bytes = new byte[Math.Max(0, length)];
      if (length > 0) Marshal.Copy(_dataGetBytePtr(cfData), bytes, 0, length);

      return bytes;
   }


   /// <summary>Reads the contents of a CFData holding UTF-8 text, up to the first nul byte.</summary>
   public static string? DataToManagedString(nint cfData)
   {
      if (!IsData(cfData)) return null;

      var length = (int)_dataGetLength(cfData);
      // Empty data returns an empty string, distinct from the null returned for non-data input.
      if (length <= 0) return string.Empty;

      var bytes = new byte[length];
      Marshal.Copy(_dataGetBytePtr(cfData), bytes, 0, length);

      // Text after an embedded nul is dropped: the bytes 'a', 'b', 0, 'c' decode to "ab".
      var nul = Array.IndexOf(bytes, (byte)0);
      return Encoding.UTF8.GetString(bytes, 0, nul < 0 ? length : nul);
   }


   #region Delegates


   delegate nint BundleCreateFn(nint allocator, nint bundleUrl);

   delegate nint BundleGetValueForInfoDictionaryKeyFn(nint bundle, nint key);

   delegate nint DataCreateFn(nint allocator, byte[] bytes, nint length);

   delegate nint DataCreateMutableFn(nint allocator, nint capacity);

   delegate nint DataGetBytePtrFn(nint data);

   delegate nint DataGetLengthFn(nint data);

   delegate nint DictionaryCreateFn(nint allocator, nint[] keys, nint[] values, nint count, nint keyCallBacks, nint valueCallBacks);

   delegate nint DictionaryGetValueFn(nint dictionary, nint key);

   /// <summary>
   /// CFTypeID is an unsigned pointer-sized integer, hence nuint here and in TypeIDFn.
   /// </summary>
   delegate nuint GetTypeIDFn(nint cf);

   delegate nint NumberCreateFn(nint allocator, nint type, ref int value);

   /// <summary>
   /// Returns byte because the native Boolean is one byte wide; the same mapping holds for
   /// StringGetCStringFn and the isDirectory argument of UrlCreateFn.
   /// </summary>
   delegate byte NumberGetValueFn(nint number, nint type, ref int value);

   delegate void ReleaseFn(nint cf);

   delegate nint StringCreateFn(nint allocator, byte[] utf8z, uint encoding);

   delegate byte StringGetCStringFn(nint theString, byte[] buffer, nint bufferSize, uint encoding);

   delegate nint StringGetLengthFn(nint theString);

   delegate nuint TypeIDFn();

   delegate nint UrlCopyFileSystemPathFn(nint url, int pathStyle);

   delegate nint UrlCreateFn(nint allocator, nint filePath, int pathStyle, byte isDirectory);

   delegate nint UrlCreateWithStringFn(nint allocator, nint urlString, nint baseUrl);


   #endregion
}
