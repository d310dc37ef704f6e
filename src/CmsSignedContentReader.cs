using System.Formats.Asn1;

namespace Brilelor.Windows.Infrastructure;

/// <summary>Reads the encapsulated content of a CMS SignedData structurally (no signature check).</summary>
public static class CmsSignedContentReader
{
    private const string SignedDataOid = "1.2.840.113549.1.7.2";

    public static bool TryReadContent(byte[] signed, out byte[]? content)
    {
        content = null;
        try
        {
            // ContentInfo { contentType, [0] SignedData { version, digestAlgorithms, encapContentInfo { eContentType, [0] eContent } ... } }
            var contentInfo = new AsnReader(signed, AsnEncodingRules.BER).ReadSequence();
            if (contentInfo.ReadObjectIdentifier() != SignedDataOid)
                return false;
            var signedData = contentInfo.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0)).ReadSequence();
            signedData.ReadInteger();
            signedData.ReadSetOf();
            var encapsulated = signedData.ReadSequence();
            encapsulated.ReadObjectIdentifier();
            if (!encapsulated.HasData)
                return false;
            content = encapsulated.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0)).ReadOctetString();
            return content.Length > 0;
        }
        catch (AsnContentException)
        {
            content = null;
            return false;
        }
    }
}
