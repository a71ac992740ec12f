using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace EVDANO.CLib
{
    /// <summary>
    /// Cifrado simétrico de textos (AES-256 CBC). La llave de texto se reduce con SHA-256 y cada
    /// cifrado lleva su propio vector de inicio antes del texto cifrado, todo en Base64.
    /// </summary>
    public static class CCryptor
    {
        public static string Encrypt(string text, string key)
        {
            using (Aes aes = CreateAes(key))
            {
                aes.GenerateIV();
                byte[] cifrado = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV);
                byte[] resultado = new byte[aes.IV.Length + cifrado.Length];
                Buffer.BlockCopy(aes.IV, 0, resultado, 0, aes.IV.Length);
                Buffer.BlockCopy(cifrado, 0, resultado, aes.IV.Length, cifrado.Length);
                return Convert.ToBase64String(resultado);
            }
        }

        public static string Decrypt(this string cipher, string key)
        {
            byte[] datos = Convert.FromBase64String(cipher);
            using (Aes aes = CreateAes(key))
            {
                int largoIV = aes.BlockSize / 8;
                if (datos.Length <= largoIV)
                {
                    throw new CryptographicException("Texto cifrado inválido");
                }
                byte[] iv = datos[..largoIV];
                return Encoding.UTF8.GetString(aes.DecryptCbc(datos.AsSpan(largoIV), iv));
            }
        }

        private static Aes CreateAes(string key)
        {
            Aes aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key ?? string.Empty));
            return aes;
        }
    }
}
