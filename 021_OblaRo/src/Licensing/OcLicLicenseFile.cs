/*
 * Reads, checks and writes signed XML license files whose root holds one element per field and a
 * single enveloped XML digital signature. Load parses a stream, verifies the signature with an RSA
 * public key before reading any field, and then fills the properties, throwing LicenseException
 * for any malformed or missing field. Save does the reverse: it checks the properties, builds the
 * elements, signs the whole document with the private key, and writes it as indented UTF-8.
 * Validate is a separate step run after Load that checks dates, SKU and customer details against
 * the current day and Globals.Sku.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace OblaRo.Licensing;

public class OcLicLicenseFile
{
    /// <summary>
    /// Load accepts only files whose OcLicVersion element equals this exact string, and Save writes
    /// whatever OcLicVersion currently holds.
    /// </summary>
    public readonly string DefaultOcLicVersion = "1.0";

    public Sku Sku { get; set; }

    public string OrganizationCaption { get; set; } = "Organization";

    public string Organization { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Email { get; set; } = string.Empty;

    public string Id { get; set; } = string.Empty;

    public DateTime IssuedOn { get; set; } = DateTime.MinValue;

    public DateTime ExpiresOn { get; set; } = DateTime.MinValue;

    public string Metadata { get; set; } = string.Empty;

    public string OcLicVersion { get; set; }

    public OcLicLicenseFile()
    {
        OcLicVersion = DefaultOcLicVersion;
    }

    public void Load(string path, RSA rsaWithPublicKey)
    {
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read))
        {
            Load(fs, rsaWithPublicKey);
        }
    }

    public void Load(Stream source, RSA rsaWithPublicKey)
    {
        var doc = new XmlDocument();
        // The whole stream is parsed before anything else, so malformed XML throws XmlException
        // rather than LicenseException.
        doc.Load(source);

        // Authenticate file
        if (VerifySignature(doc, rsaWithPublicKey) == false)
            throw new LicenseException("File authentication failed.", LicenseState.Flag_IsLicenseFileInvalid);

        // Get version
        var version = GetField(doc, "OcLicVersion")?.InnerText;
        // A missing OcLicVersion element gives null, which never equals the default, so the file
        // is rejected.
        if (version != DefaultOcLicVersion)
            throw new LicenseException("Incompatible license version.", LicenseState.Flag_IsLicenseFileInvalid);
        else
            OcLicVersion = version;

        // Parse license
        string? skuName = null;
        // SkuCode and SkuName are read separately, and both must end up set for the final SKU
        // check to pass.
        int? skuCode = null;
        var skuCodeNode = GetField(doc, "SkuCode");
        if (skuCodeNode != null)
            if (!int.TryParse(skuCodeNode?.InnerText, out var s0))
                throw new LicenseException("Invalid SKU code", LicenseState.Flag_IsLicenseFileInvalid);
            else
                skuCode = s0;
        var skuNameNode = GetField(doc, "SkuName");
        if (skuNameNode != null)
        {
            skuName = skuNameNode.InnerText;
            if (string.IsNullOrWhiteSpace(skuName))
                throw new LicenseException("Invalid SKU name", LicenseState.Flag_IsLicenseFileInvalid);
        }
        // The legacy Sku element is consulted only when neither SkuName nor SkuCode supplied a
        // value, and it can only supply a name; a file carrying only Sku still fails the check
        // below, because a code is always required.
        if (string.IsNullOrWhiteSpace(skuName) && !skuCode.HasValue)
        {
            // (legacy check)
            var legacySku = GetField(doc, "Sku");
            if (legacySku != null)
            {
                skuName = legacySku.InnerText;
                if (string.IsNullOrEmpty(skuName))
                    throw new LicenseException("Invalid SKU", LicenseState.Flag_IsLicenseFileInvalid);
            }
        }
        // Example: SkuCode "3" with SkuName "Pro" builds Sku("Pro", 3), while SkuCode "3" with no
        // name element throws.
        if (skuCode.HasValue == false || string.IsNullOrWhiteSpace(skuName))
            throw new LicenseException("Invalid SKU", LicenseState.Flag_IsLicenseFileInvalid);
        else
            this.Sku = new Sku(skuName!, skuCode.Value);

        // A blank caption is ignored, so the default "Organization" stays in place.
        var orgCaptionNode = GetField(doc, "OrganizationCaption");
        if (orgCaptionNode != null)
        {
            var node = orgCaptionNode;
            if (!string.IsNullOrWhiteSpace(node.InnerText))
                OrganizationCaption = node.InnerText;
        }

        // Organization, Name and Email are optional here and become empty strings when absent;
        // Validate later requires at least one of them.
        var orgNode = GetField(doc, "Organization");
        Organization = orgNode?.InnerText ?? string.Empty;

        var nameNode = GetField(doc, "Name");
        Name = nameNode?.InnerText ?? string.Empty;

        var emailNode = GetField(doc, "Email");
        Email = emailNode?.InnerText ?? string.Empty;

        // DateTime.TryParse uses the current culture; Save writes yyyy-MM-dd, which that parse
        // also accepts. A missing element passes null, which fails the parse and throws.
        if (DateTime.TryParse(GetField(doc, "Expires")?.InnerText, out var ex))
            ExpiresOn = ex;
        else
            throw new LicenseException("Invalid expiration", LicenseState.Flag_IsLicenseFileInvalid);

        if (DateTime.TryParse(GetField(doc, "Issued")?.InnerText, out var issued))
            IssuedOn = issued;
        else
            throw new LicenseException("Invalid issue date", LicenseState.Flag_IsLicenseFileInvalid);

        // The Metadata element must be present, but its text may be empty.
        var metaNode = GetField(doc, "Metadata") ?? throw new LicenseException("Invalid metadata", LicenseState.Flag_IsLicenseFileInvalid);
        Metadata = metaNode?.InnerText ?? string.Empty;
    }

    public void Save(Stream destination, RSA rsaWithPrivateKey)
    {
        var doc = new XmlDocument();
        // Child elements are appended in a fixed order, but Load finds each field by name, so the
        // order matters only for the signed bytes.
        var root = doc.CreateNode(XmlNodeType.Element, "OblaRoLicense", default);

        var sku = Sku;
        if (sku.IsEmpty)
            throw new Exception("Invalid SKU code.");

        // If a name, an email address OR an organization name is present, we're good.
        var name = Name;
        var email = Email;
        var org = Organization;
        var orgCaption = OrganizationCaption;
        var hasName = !string.IsNullOrWhiteSpace(name);
        var hasEmail = !string.IsNullOrWhiteSpace(email);
        var hasOrg = !string.IsNullOrWhiteSpace(org);
        var hasOrgCaption = !string.IsNullOrWhiteSpace(orgCaption);
        // At least one of name, email or organization must be non-blank, the same rule Validate
        // enforces after loading.
        if (!hasName && !hasEmail && !hasOrg)
            throw new Exception("Invalid customer info");

        if (hasOrgCaption)
        {
            var orgCaptionNode = doc.CreateNode(XmlNodeType.Element, "OrganizationCaption", default);
            orgCaptionNode.InnerText = orgCaption!;
            root?.AppendChild(orgCaptionNode!);
        }
        if (hasOrg)
        {
            var orgNode = doc.CreateNode(XmlNodeType.Element, "Organization", default);
            orgNode.InnerText = org!;
            root?.AppendChild(orgNode!);
        }
        if (hasName)
        {
            var nameNode = doc.CreateNode(XmlNodeType.Element, "Name", default);
            nameNode.InnerText = name!;
            root?.AppendChild(nameNode!);
        }
        if (hasEmail)
        {
            var emailNode = doc.CreateNode(XmlNodeType.Element, "Email", default);
            emailNode.InnerText = email!;
            root?.AppendChild(emailNode!);
        }

        var expirationDate = ExpiresOn;
        // DateTime.MinValue is the unset default of both date properties, so it marks a date that
        // was never assigned.
        if (expirationDate == DateTime.MinValue)
            throw new Exception("Invalid expiration");
        var expiresNode = doc.CreateNode(XmlNodeType.Element, "Expires", default);
        // Only the date part is written, so any time of day set on ExpiresOn or IssuedOn is
        // dropped from the file.
        expiresNode.InnerText = expirationDate.ToString("yyyy-MM-dd");
        root?.AppendChild(expiresNode!);

        var issueDate = IssuedOn;
        if (issueDate == DateTime.MinValue)
            throw new Exception("Invalid issued date");
        var issuedNode = doc.CreateNode(XmlNodeType.Element, "Issued", default);
        issuedNode.InnerText = issueDate.ToString("yyyy-MM-dd");
        root?.AppendChild(issuedNode!);

        // The SKU
        var skuCodeNode = doc.CreateNode(XmlNodeType.Element, "SkuCode", default);
        skuCodeNode.InnerText = sku.Code.ToString();
        root?.AppendChild(skuCodeNode!);
        var skuNameNode = doc.CreateNode(XmlNodeType.Element, "SkuName", default);
        skuNameNode.InnerText = sku.Name.ToString();
        root?.AppendChild(skuNameNode!);

        // The license version
        var ocLicVersionNode = doc.CreateNode(XmlNodeType.Element, "OcLicVersion", default);
        ocLicVersionNode.InnerText = OcLicVersion;
        root?.AppendChild(ocLicVersionNode!);

        // An ID
        var idNode = doc.CreateNode(XmlNodeType.Element, "Id", default);
        // A new GUID is generated on every save, so saving the same data twice yields different
        // content and different signatures.
        idNode.InnerText = Guid.NewGuid().ToString();
        root?.AppendChild(idNode!);

        // Metadata
        var metadataNode = doc.CreateNode(XmlNodeType.Element, "Metadata", default);
        metadataNode.InnerText = Metadata;
        root?.AppendChild(metadataNode!);

        doc.AppendChild(root!);

        // Signing must come after every field element is in place, because the enveloped signature
        // covers the whole document as it stands at this point.
        Sign(doc, rsaWithPrivateKey);

        // UTF8Encoding(false) writes no byte order mark.
        var settings = new XmlWriterSettings
        {
            Indent = true,
            Encoding = new UTF8Encoding(false)
        };
        using (var writer = XmlWriter.Create(destination, settings))
        {
            doc.WriteTo(writer);
            writer.Close();
        }
    }

    public virtual void Validate()
    {
        var today = DateTime.Now.Date;

        if (IssuedOn > today)
            throw new LicenseException($"Issue date must not be in the future.", LicenseState.Flag_IsPremature);

        if (ExpiresOn < today)
            throw new LicenseException($"License is expired.", LicenseState.Flag_IsExpired);

        if (Sku.IsEmpty || !Sku.IsEquivalent(Globals.Sku))
            throw new LicenseException("License is not valid for this version.", LicenseState.Flag_IsSkuMismatch);

        var hasOrg = !string.IsNullOrWhiteSpace(Organization);
        var hasName = !string.IsNullOrWhiteSpace(Name);
        var hasEmail = !string.IsNullOrWhiteSpace(Email);
        if (!hasOrg && !hasName && !hasEmail)
            throw new LicenseException($"Invalid org, name, or email", LicenseState.Flag_IsCustomerInfoInvalid);
    }

    /// <summary>
    /// Only direct children of the root element are searched, and the first element with a matching
    /// name wins, so nested or later duplicate elements are ignored.
    /// </summary>
    private static XmlNode? GetField(XmlDocument doc, string name)
    {
        return doc.DocumentElement?.ChildNodes
            .OfType<XmlElement>()
            .FirstOrDefault(e => e.Name == name);
    }

    private static bool VerifySignature(XmlDocument source, RSA Key)
    {
        var root = source.DocumentElement;
        if (root == null)
            return false;
        // Exactly one Signature element in the XML-DSig namespace must sit directly under the
        // root, and the document-wide count must also be one, so an extra signature anywhere else
        // causes rejection.
        var signatures = root.ChildNodes
            .OfType<XmlElement>()
            .Where(e => e.LocalName == "Signature" && e.NamespaceURI == SignedXml.XmlDsigNamespaceUrl)
            .ToList();
        if (signatures.Count != 1 || source.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl).Count != 1)
            return false;

        var signedXml = new SignedXml(source);
        signedXml.LoadXml(signatures[0]);

        var references = signedXml.SignedInfo?.References;
        // The signature must have a single reference with an empty URI, which means the whole
        // document is covered rather than some chosen element.
        if (references == null || references.Count != 1 || references[0] is not Reference reference || reference.Uri != "")
            return false;

        return signedXml.CheckSignature(Key);
    }

    private static void Sign(XmlDocument source, RSA rsaWithPrivateKey)
    {
        var signedXml = new SignedXml(source)
        {
            SigningKey = rsaWithPrivateKey
        };
        var reference = new Reference
        {
            Uri = ""
        };
        // The enveloped-signature transform leaves the Signature element out of the digest, so
        // appending it to the root afterwards does not change what was signed.
        var env = new XmlDsigEnvelopedSignatureTransform();
        reference.AddTransform(env);
        signedXml.AddReference(reference);
        signedXml.ComputeSignature();
        var digitalSignature = signedXml.GetXml();
        source.DocumentElement?.AppendChild(source.ImportNode(digitalSignature, true));
        // Any XML declaration at the start of the document is removed after signing.
        if (source.FirstChild is XmlDeclaration)
            source.RemoveChild(source.FirstChild);
    }
}
