using System;
using System.Text;
using System.Security.Cryptography;


namespace ScreensConnect
{
    class PHTXTRecord
    {
        public enum PCNetworkService { VNC, SSH, UNDEFINED };

        private static int TXT_DECRYPTED_SIZE = 16;
        private static int PORT_OFFSET_IN_STRING = 6;
        private static int SERVICE_OFFSET_IN_STRING = 14;
        private static byte[] TXT_AES_KEY = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public PCNetworkService service;
        public UInt16 port;
        public char _version;
        private SymmetricAlgorithm aes = new RijndaelManaged();

        private SymmetricAlgorithm AESCryptor
        {
            get
            {
                aes.Mode = CipherMode.ECB;
                // One block without padding; with padding the decryptor holds the block back.
                aes.Padding = PaddingMode.None;
                aes.KeySize = 128;
                aes.Key = TXT_AES_KEY;
                return aes;
            }
        }

        public PHTXTRecord(string txt)
        {
            setTxtString(txt);
        }

        public PHTXTRecord(ushort newPort, PCNetworkService type)
        {
            port = newPort;
            service = type;
            _version = '1';
        }

        public PHTXTRecord()
        {
            port = 0;
            service = PCNetworkService.UNDEFINED;
            _version = '1';
        }

        public void setTxtString(string txt)
        {
            if (!txt.Substring(0, 1).Equals("1"))
            {
                Console.Error.WriteLine("TXT port string should start with '1'");
            }

            byte[] rawdata = Convert.FromBase64CharArray(txt.Substring(1).Replace('_', '+').Replace('-', '/').ToCharArray(), 0, txt.Length - 1);
            ICryptoTransform decryptor = AESCryptor.CreateDecryptor();
            byte[] decryptedBits = new byte[TXT_DECRYPTED_SIZE];
            decryptor.TransformBlock(rawdata, 0, rawdata.Length, decryptedBits, 0);
            decryptor.Dispose();

            port = Convert.ToUInt16(
                ASCIIEncoding.ASCII.GetString(decryptedBits, PORT_OFFSET_IN_STRING, 5));


            service = (PCNetworkService)decryptedBits[SERVICE_OFFSET_IN_STRING];

            return;
        }

        public string txtString()
        {
            string newstr;
            byte[] decryptedString = new byte[TXT_DECRYPTED_SIZE];
            RandomNumberGenerator randomGenerator = RandomNumberGenerator.Create();
            randomGenerator.GetBytes(decryptedString);

            newstr = Convert.ToString(port);
            while (newstr.Length < 5)
            {
                newstr = "0" + newstr;
            }
            byte[] tmp = ASCIIEncoding.ASCII.GetBytes(newstr);
            for (int i = 0; i < 5; i++)
            {
                decryptedString[i + PORT_OFFSET_IN_STRING] = tmp[i];
            }
            decryptedString[SERVICE_OFFSET_IN_STRING] = ((byte)service);

            /* Now encrypt this data, setup the encryptor */
            ICryptoTransform encryptor = AESCryptor.CreateEncryptor();
            byte[] encryptedBits = new byte[TXT_DECRYPTED_SIZE];

            encryptor.TransformBlock(decryptedString, 0, TXT_DECRYPTED_SIZE, encryptedBits, 0);
            encryptor.Dispose();

            return _version + Convert.ToBase64String(encryptedBits).Replace('+', '_').Replace('/', '-');
        }
    }
}
