// Stand-in for the host's SDK signature check (Evritra.Modern.Utilities.Services.Validation): a
// document is valid when it carries an enveloped XML signature over the whole document that
// verifies with the key given in its KeyInfo. No key is shipped: whoever lays the files (the
// example, the tests) signs them with a key of its own through XmlSigner, the maker's side.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Evritra.Modern.Utilities.Services.Validation
{
    public interface IXmlValidator
    {
        bool IsXmlValid(XmlDocument document);
    }

    public class CertificateValidator : IXmlValidator
    {
        /// <summary>
        /// False for a missing, unreadable or unsigned file.
        /// </summary>
        public bool IsXmlValid(string filePath)
        {
            try
            {
                var document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
                document.Load(filePath);
                return IsXmlValid(document);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool IsXmlValid(XmlDocument document)
        {
            try
            {
                var signatures = document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
                if (signatures.Count != 1)
                {
                    return false;
                }
                var signedXml = new SignedXml(document);
                signedXml.LoadXml((XmlElement)signatures[0]);
                // The one reference must be the whole document with the signature cut out.
                var references = signedXml.SignedInfo.References;
                if (references.Count != 1 || ((Reference)references[0]).Uri != "")
                {
                    return false;
                }
                var transforms = ((Reference)references[0]).TransformChain;
                if (!Enumerable.Range(0, transforms.Count).Any(i => transforms[i] is XmlDsigEnvelopedSignatureTransform))
                {
                    return false;
                }
                return signedXml.CheckSignature();
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// The signing side: an enveloped signature over the whole document, with the public key in
    /// its KeyInfo.
    /// </summary>
    public static class XmlSigner
    {
        public static string Sign(string xml, RSA key)
        {
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(xml);
            var signedXml = new SignedXml(document) { SigningKey = key };
            var reference = new Reference("");
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);
            signedXml.KeyInfo.AddClause(new RSAKeyValue(key));
            signedXml.ComputeSignature();
            document.DocumentElement.AppendChild(document.ImportNode(signedXml.GetXml(), true));
            return document.OuterXml;
        }
    }
}
