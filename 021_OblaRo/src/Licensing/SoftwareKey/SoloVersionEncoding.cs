using OblaRo.IO;

namespace OblaRo.Licensing.SoftwareKey;

/// <summary>
/// Encodes Solo-specific version metadata. Two extra axes (SKU and
/// platform) are folded into the LAST segment of the version as a
/// 2-digit <c>Code</c>:
/// <code>
/// revision = platformDigit * 10 + skuCode; // platformDigit in 1..9, skuCode in 1..9
/// </code>
/// <para>
/// Platform digits:
/// <list type="bullet">
/// <item>0 = unknown</item>
/// <item>1 = Windows x64</item>
/// <item>2 = macOS ARM64</item>
/// </list>
/// </para>
/// Values outside the encoded domain produce a revision of 0.
/// </summary>
internal static class SoloVersionEncoding
{
	/// <summary>
	/// Encode the Sku + Platform tuple into the <c>revision</c> value.
	/// </summary>
	internal static int GetRevision(PlatformDescriptor platform, Sku sku)
	{
		int platformDigit = GetPlatformDigit(platform);
		int skuCode = sku.Code;

		// A digit outside 1..9 would carry into the tens place and alias another platform, so such
		// values return 0 instead.
		if (platformDigit < 1 || platformDigit > 9 || skuCode < 1 || skuCode > 9)
		{
			// FAIL CLOSED: anything outside the encoded domain collapses to 0.
			return 0;
		}

		// For example, macOS ARM64 (2) with SKU code 3 gives 23.
		return platformDigit * 10 + skuCode;
	}

	internal static int GetPlatformDigit(PlatformDescriptor platform)
	{
		if (platform.IsWindows && platform.IsX64)
		{
			return 1;
		}

		if (platform.IsMacOs && platform.IsArm64)
		{
			return 2;
		}

		// Any other OS and architecture pairing, such as Windows ARM64, maps to 0, which
		// GetRevision turns into revision 0.
		return 0;
	}
}
