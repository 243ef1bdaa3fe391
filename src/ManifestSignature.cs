using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Mineza.Launcher
{
    // latest.json and the files manifest carry "signature": base64 of an RSA PKCS#1 v1.5 signature
    // with SHA-256 over the rest of the object, keys sorted ordinally at every level, written by
    // JavaScriptSerializer, in UTF-8. Only the site holds the private key.
    public static class ManifestSignature
    {
        const string PublicKey = "<RSAKeyValue><Modulus>iZg/buRQnj+H5qEmS3xawLYkokAzsFwbQsgrdkP06yIlYLfWeu9A92NOsnmysEujKkXBuGCBbx92+9h5OnmahDEEUSc6LXAjLjsE1eaLOrsAEV0yffpxveiVfllAFZVaxRqAYYFr7ZZNZZf/19Aj6TqHUkGVnqhaK/9a2KIkEmPoKPkpgBsEeq36d73KbK7oeITthvG/oWMitTecj1nnFZGoe7VQX5gHp7htg25HkWiV1VZzx1/X4Vfpm81UK+geDVe/26SHDjU+pH+IIIg5/x6OlftoD1FkN/odLpN/ahKaDZ5CiXpFOwnXm9lVcYVrozX9G63sbH44N8CEvL129Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public static void Verify(Dictionary<string, object> obj)
        {
            string signature = Json.String(obj, "signature");
            byte[] canonical = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(Sorted(obj, true)));
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(PublicKey);
                // A signature that isn't base64 is a FormatException from Convert as well.
                if (!rsa.VerifyData(canonical, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(signature)))
                {
                    throw new FormatException("the signature doesn't match: not from the game's website, or changed since");
                }
            }
        }

        static object Sorted(object value, bool top)
        {
            var obj = value as IDictionary<string, object>;
            if (obj != null)
            {
                var sorted = new SortedDictionary<string, object>(StringComparer.Ordinal);
                foreach (var pair in obj)
                {
                    if (!(top && pair.Key == "signature")) { sorted[pair.Key] = Sorted(pair.Value, false); }
                }
                return sorted;
            }
            var list = value as IList;
            return list != null ? list.Cast<object>().Select(item => Sorted(item, false)).ToArray() : value;
        }
    }
}
