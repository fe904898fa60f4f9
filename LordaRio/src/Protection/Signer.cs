using System.Text;
using System.Security.Cryptography;
namespace LordaRio.Protection
{
    public class Signer
    {
        public static string GetSign(string toSign)
        {
            toSign = toSign.Replace("\r", "").Replace("\n", "");
            string modul = "516629233903484192664551095799928192265118835238011528138217170230794466872344152906090774116881751673263621780075689749812863015204099881168775901793839";
            string way = "PRIVATE_EXPONENT_PLACEHOLDER";

            global::BigInteger d = new global::BigInteger(way, 10);
            global::BigInteger n = new global::BigInteger(modul, 10);
            byte[] imc = MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(toSign));
            global::BigInteger m = new global::BigInteger(imc);
            string mStr = m.ToHexString();
            global::BigInteger m2 = new global::BigInteger(mStr, 16);
            global::BigInteger c = m2.modPow(d, n);

            return c.ToHexString();
        }
    }
}
