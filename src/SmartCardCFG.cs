using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Globalization;

namespace SmartCardCFGLibrary
{
    // Inteface que possui as Propriedades a serem incluídos no cartão (Binding Tardio)
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("41129799-99F0-4A10-9233-90683F0EB7F4")]
    public class SmartCardProperties
    {
        // Variáveis internas
        private string _nome;
        private string _documento;
        private TipoDocumento _tipoDocumento;
        private string _chaveCriptografia;
        private Int16 _setor;
        private Int16 _bloco;
        private Int16 _offSet;
        private Int16 _qtdDigitos;

        #region Propriedades Públicas
        // Nome
        public string Nome
        {
            get { return _nome; }
            internal set { _nome = value; }
        }
        //Documento (CNPJ ou CPF)
        public string Documento
        {
            get { return _documento; }
            internal set { _documento = value; }
        }

        //Tipo do Documento
        public TipoDocumento TipoDocumento
        {
            get { return _tipoDocumento; }
            internal set { _tipoDocumento = value; }
        }

        // Chave de Criptografa do Cartão
        public string ChaveCriptografia
        {
            get { return _chaveCriptografia; }
            internal set { _chaveCriptografia = value; }
        }

        // Setor do Cartão
        public Int16 Setor
        {
            get { return _setor; }
            internal set { _setor = value; }
        }

        // Bloco do Cartão
        public Int16 Bloco
        {
            get { return _bloco; }
            internal set { _bloco = value; }
        }

        // Offset do MagStripe
        public Int16 OffSet
        {
            get { return _offSet; }
            internal set { _offSet = value; }
        }

        // Quantidade de Dígitos do Cartão
        public Int16 QtdDigitos
        {
            get { return _qtdDigitos; }
            internal set { _qtdDigitos = value; }
        }
        #endregion

        #region Métodos Internos
        // Realiza a validação das Propriedades Informadas
        internal void ValidaPropriedades()
        {
            // The checks below keep GeraRegistro's fixed-width layout intact: the name fits in 150
            // characters, and sector, block, offset and digit count each fit in two digits. A
            // longer value would shift every later field. TryParse runs first, so a null or empty
            // document gets this exception before its Length is read.
            UInt64 numero;
            // Vericação da validade do CNPJ e do CPF
            if (!UInt64.TryParse(_documento, out numero))
                throw new ArgumentException("Documento Inválido. Por favor, informe apenas números.");
            // Both document types are left-padded to 14 when written, so the CPF handling in
            // LeRegistro depends on these exact lengths. A type other than CNPJ or CPF skips the
            // length check.
            if (_tipoDocumento == TipoDocumento.CNPJ)
                if (_documento.Length != 14)
                    throw new ArgumentException("Documento Inválido. CNPJ deve ser preenchido com 14 dígitos.");
            if (_tipoDocumento == TipoDocumento.CPF)
                if (_documento.Length != 11)
                    throw new ArgumentException("Documento Inválido. CPF deve ser preenchido com 11 dígitos.");

            // Verificação do Nome
            if (_nome.Length > 150 || _nome.Length < 1)
                throw new ArgumentException("O número de caracteres para compor o nome deve ser entre 1 e 150.");

            // Verificação do Setor
            if (_setor < 0 || _setor > 15)
                throw new ArgumentException("O setor deve ser informado com um número entre 0 e 15.");

            // Verificação do Bloco
            if (_bloco < 0 || _bloco > 3)
                throw new ArgumentException("O bloco deve ser informado com um número entre 0 e 3.");

            // Verificação do OffSet
            if (_offSet < 0 || _offSet > 27)
                throw new ArgumentException("O offset deve ser informado com um número entre 0 e 27.");

            // Verificação da Qtd. de Dígitos
            if (_qtdDigitos < 4 || _qtdDigitos > 20)
                throw new ArgumentException("A quantidade de dígitos deve ser informada com um número entre 4 e 20.");

            // Verifica a chave de Criptografia

            if (_chaveCriptografia.Length > 12 || _chaveCriptografia.Length <= 0)
                throw new ArgumentException("A chave deve ser informada com 12 caracteres hexadecimais.");
            // For example, "abc" becomes "000000000abc".
            _chaveCriptografia = _chaveCriptografia.PadLeft(12, char.Parse("0"));
            try
            {
                // Twelve hex digits are at most 48 bits, so this parse fails only on non-hex
                // characters. AllowHexSpecifier also rejects spaces and a "0x" prefix.
                UInt64.Parse(_chaveCriptografia, System.Globalization.NumberStyles.AllowHexSpecifier);
            }
            catch
            {
                throw new ArgumentException("A chave deve ser informada com 12 caracteres hexadecimais.");
            }

        }

        // Gera a string com o registro para criptografar
        internal string GeraRegistro()
        {

            // Insere o nome com 150 caracteres
            string registro = _nome.PadRight(150);

            // Insere o tipo do documento
            registro = registro + ((int)_tipoDocumento).ToString().PadLeft(2, char.Parse("0"));

            // Insere o número do documento
            registro = registro + _documento.PadLeft(14, char.Parse("0"));

            // Insere o setor
            registro = registro + _setor.ToString().PadLeft(2, char.Parse("0"));

            // Insere o bloco
            registro = registro + _bloco.ToString().PadLeft(2, char.Parse("0"));

            // Insere o offset
            registro = registro + _offSet.ToString().PadLeft(2, char.Parse("0"));

            // Criptografa a chave em Hexadecimal

            registro = registro + SmartCardEncryptionClass.EncryptKey(_chaveCriptografia).PadLeft(12, char.Parse("0"));

            // Insere a Qtd de Dígitos
            registro = registro + _qtdDigitos.ToString().PadLeft(2, char.Parse("0"));

            // Retorna a string de Registro

            return registro;

        }

        // Lê o Registro o registro já descriptografado
        internal void LeRegistro(string registro)
        {
            // The offsets here must match the field order and widths in GeraRegistro: name 0-149,
            // type 150-151, document 152-165, sector 166-167, block 168-169, offset 170-171,
            // encrypted key 172-183, digit count 184-185, 186 characters in all. TrimEnd removes
            // the padding and also any trailing spaces the name had.
            _nome = registro.Substring(0, 150).TrimEnd();
            // The type is cast without a range check. A value other than 01 or 02 gives an
            // undefined TipoDocumento, and the document keeps all 14 digits.
            _tipoDocumento = (TipoDocumento)int.Parse(registro.Substring(150,2));
            _documento = registro.Substring(152, 14);
            // O CPF foi gravado com 14 dígitos, completado com zeros à esquerda
            if (_tipoDocumento == TipoDocumento.CPF)
                _documento = _documento.Substring(3);
            _setor = Int16.Parse(registro.Substring(166, 2));
            _bloco = Int16.Parse(registro.Substring(168, 2));
            _offSet = Int16.Parse(registro.Substring(170, 2));
            // The key comes back as 12 uppercase hex digits, so a key written as "abc" reads back
            // as "000000000ABC".
            _chaveCriptografia = SmartCardEncryptionClass.DecryptKey(registro.Substring(172, 12));
            _qtdDigitos = Int16.Parse(registro.Substring(184, 2));

        }
        #endregion
    }

    // Classe que grava e apaga o arquivo
    internal class SmartCardFileWriter
    {
        internal void WriteFile(SmartCardProperties smartCard, string destinationFile)
        {
            try
            {
                // Validation must run before GeraRegistro, because it left-pads the key to the 12
                // characters that EncryptKey reads as six hex pairs.
                smartCard.ValidaPropriedades();
                string registro = smartCard.GeraRegistro();
                FileEncryptionClass.CryptFile(registro, destinationFile);
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }   
 
    }

    // Classe que lê o arquivo do cartão e retorna a interface com as propriedades
    internal class SmartCardFileReader
    {
        internal SmartCardProperties ReadFile(string fileName)
        {

           
            string registro;
            SmartCardProperties  smartCard = new SmartCardProperties();

            // Verifica se o arquivo existe
            if (!System.IO.File.Exists(fileName))
                throw new ArgumentException("O arquivo informado não existe.");
                
            //Lê o arquivo descriptografado
            try
            {
                registro = FileEncryptionClass.DecryptFile(fileName);

                // Gera a Interface com as Propriedades
                smartCard.LeRegistro(registro);

                // Retorna a Interface para o Cliente
                return smartCard;
            }
            catch (Exception ex)
            {
                throw ex;
            }
         

        }
    
    }

    // Fachada Pública da DLL, Possui Métodos de Leitura e Gravação.
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("3FEBA6E4-1758-439F-89DD-F201E3DF1D3C")]
    public class SmartCardFileHandlerFacade : IDisposable
    {
        // Chave de Acesso a Métodos Privados da DLL
        public const string PRIVATE_FUNCTIONS_ACCESS_KEY = "YOUR-ACCESS-KEY-PLACEHOLDER";

        // Variável interna que guarda a chave de acesso a métodos do Desenvolvedor da Dll, durante a instância
        private string _accessKey="";

        #region Propriedades Públicas da Classe

       // Define a chave de acesso a métodos privados da DLL
       public string AccessKey
        {
            set { _accessKey = value; }
        }
        #endregion

       #region Construtores
        // Construtor da Classe
        public SmartCardFileHandlerFacade()
        { 
            
        }

        // Construtor da Classe com Access Key
        public SmartCardFileHandlerFacade(string accessKey)
        {
            _accessKey = accessKey;
        }

       #endregion

       #region Métodos Públicos
        // Realiza a Gravação do Cartão
        public bool WriteFile(string destinationFile, string nome, TipoDocumento tipodocumento, string documento, string chaveCriptografia, Int16 setor, Int16 bloco, Int16 offSet,Int16 qtdDigitos )
        {
            // Both public methods run only when the key from the constructor or from AccessKey
            // equals this constant. The parameterless constructor leaves it empty, so AccessKey
            // must be set first.
            if (_accessKey != PRIVATE_FUNCTIONS_ACCESS_KEY)
                throw new ArgumentException("Chave de Acesso Inválida.");

            SmartCardFileWriter smartCardFileWriter = new SmartCardFileWriter();
            // The setters are internal, so callers outside the library can fill a card only
            // through this method, and can only read the properties returned by ReadFile.
            SmartCardProperties smartCard = new SmartCardProperties
            {
                Nome = nome,
                TipoDocumento = tipodocumento,
                Documento = documento,
                ChaveCriptografia = chaveCriptografia,
                Setor = setor,
                Bloco = bloco,
                OffSet = offSet,
                QtdDigitos = qtdDigitos
            };
            try
            {
                // Cria o arquivo
                smartCardFileWriter.WriteFile(smartCard, destinationFile);
                // This method returns true or throws; it never returns false.
                return true;

            }
            catch (Exception ex)
            {
                throw ex;
            }
            
        }

        // Realiza a Leitura do Cartão
        public SmartCardProperties ReadFile(string fileName)
        {
            if (_accessKey != PRIVATE_FUNCTIONS_ACCESS_KEY)
                throw new ArgumentException("Chave de Acesso Inválida.");
            SmartCardFileReader smartCardFileReader = new SmartCardFileReader();
            try
            {
                return smartCardFileReader.ReadFile(fileName);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        // Libera a instância
        void IDisposable.Dispose()
        {
        }

        #endregion
    }

    // Classe que realiza a Criptografia da chave do Cartão
    internal class SmartCardEncryptionClass
    {

        // Tabela da Verdade usada para criptografia
        private static byte[,] tblVerdade = new Byte[,] 
                                        {
                                             {1, 11, 5, 12, 3, 14, 2, 13, 0, 15, 8, 10, 9, 6, 4, 7},
                                             {6, 9, 12, 4, 10, 3, 13, 1, 14, 0, 15, 2, 11, 7, 5, 8},
                                             {8, 6, 5, 15, 3, 14, 9, 12, 2, 10, 7, 11, 1, 13, 4, 0},
                                             {9, 6, 4, 5, 10, 1, 13, 8, 11, 0, 12, 3, 15, 2, 14, 7},
                                             {1, 5, 7, 6, 8, 13, 0, 11, 9, 14, 3, 12, 2, 15, 4, 10},
                                             {8, 3, 4, 7, 14, 1, 12, 9, 13, 5, 11, 0, 15, 2, 10, 6},
                                             {7, 1, 0, 14, 2, 12, 5, 13, 9, 15, 8, 11, 3, 10, 6, 4},
                                             {3, 7, 10, 1, 11, 4, 13, 9, 14, 5, 15, 6, 12, 2, 8, 0}
                                        }; 
        
        //Realiza a Criptografia da Chave
        internal static string EncryptKey(string key)
        {
            // Converte as strings hexadecimais para Byte[]
            byte[] key2Bytes = new byte[6];
            byte[] objetoFinal = new byte[6];

            try
            {
                // A key shorter than 12 characters makes Substring throw, and that is reported as
                // the same hex-format ArgumentException.
                key2Bytes[0] = (Byte)Int32.Parse(key.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                key2Bytes[1] = (Byte)Int32.Parse(key.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
                key2Bytes[2] = (Byte)Int32.Parse(key.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
                key2Bytes[3] = (Byte)Int32.Parse(key.Substring(6, 2), System.Globalization.NumberStyles.HexNumber);
                key2Bytes[4] = (Byte)Int32.Parse(key.Substring(8, 2), System.Globalization.NumberStyles.HexNumber);
                key2Bytes[5] = (Byte)Int32.Parse(key.Substring(10, 2), System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {
                throw new ArgumentException("Os dados não foram preenchidos num formato Hexadecimal.");
            }

            // Criptografa os bytes da chave
            string cript = Encrypt(key2Bytes);

            // Preenche a Posição de Cada Chave no Array final
            objetoFinal[0] = Encoding.Default.GetBytes(cript.Substring(0, 1))[0];
            // Each character is taken back as its first byte under Encoding.Default, so the result
            // relies on every encrypted byte surviving that round trip as a single character.
            objetoFinal[1] = Encoding.Default.GetBytes(cript.Substring(1, 1))[0];
            objetoFinal[2] = Encoding.Default.GetBytes(cript.Substring(2, 1))[0];
            objetoFinal[3] = Encoding.Default.GetBytes(cript.Substring(3, 1))[0];
            objetoFinal[4] = Encoding.Default.GetBytes(cript.Substring(4, 1))[0];
            objetoFinal[5] = Encoding.Default.GetBytes(cript.Substring(5, 1))[0];

            cript = "";
            // Exibe a resposta em hexadecimal
            foreach (byte b in objetoFinal)
            {
                // Each byte becomes two uppercase hex digits, so the result always has 12
                // characters and the PadLeft in GeraRegistro leaves it unchanged.
                cript = cript + b.ToString("X").PadLeft(2, char.Parse("0"));
            }
            return cript;
        }

        // Método que realiza a criptografia
        private static string Encrypt(byte[] decryptedBytes)
        {
            string encryptedBytes = "";
            int i = 0;
            int dbLen = decryptedBytes.Length;
            int t = 0;
            byte n1 = 0;
            byte n2 = 0;

            try
            {
                for (i = 0; i <= dbLen - 1; i++)
                {
                    n1 = byte.Parse((decryptedBytes[i] >> 4).ToString());
                    n2 = byte.Parse((decryptedBytes[i] & 0xF).ToString());
                    // The high nibble goes through row t and the low nibble through row t+1. With
                    // six key bytes and t wrapping at 8, the last two bytes reuse the first two
                    // row pairs.
                    n1 = tblVerdade[t, n1];
                    n2 = tblVerdade[t + 1, n2];
                    encryptedBytes = encryptedBytes + Encoding.Default.GetString(new byte[] { byte.Parse(((n1 << 4) + n2).ToString()) });
                    t += 2;
                    if (t == 8)
                    {
                        t = 0;
                    }
                }
                return encryptedBytes;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        // Método que Realiza a Descriptografia da Chave

        internal static string DecryptKey(string key)
        {
            // Converte as strings hexadecimais para Byte[]
            byte[] key2Bytes = new byte[6];
            string keyDescript = "";

            try
            {
                key2Bytes[0] = (Byte)Int32.Parse(key.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                key2Bytes[1] = (Byte)Int32.Parse(key.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
                key2Bytes[2] = (Byte)Int32.Parse(key.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
                key2Bytes[3] = (Byte)Int32.Parse(key.Substring(6, 2), System.Globalization.NumberStyles.HexNumber);
                key2Bytes[4] = (Byte)Int32.Parse(key.Substring(8, 2), System.Globalization.NumberStyles.HexNumber);
                key2Bytes[5] = (Byte)Int32.Parse(key.Substring(10, 2), System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {
                throw new ArgumentException("Os dados não foram preenchidos num formato Hexadecimal.");
            }

            // Descriptografa o texto
            byte[] objetoFinal = Decrypt(key2Bytes);

           // Exibe a resposta em hexadecimal
            foreach (byte b in objetoFinal)
            {
                keyDescript = keyDescript + b.ToString("X").PadLeft(2, char.Parse("0"));
            }
            return keyDescript;

        }

        // Método que realiza a decriptografia
        private static byte[] Decrypt(byte[] criptedBytes)
        {
            int i = 0;
            byte n1 = 0;
            byte n2 = 0;
            int n = criptedBytes.Length - 1;
            int t = 0;
            int h = 0;

            byte[] decryptedBytes = new byte[n + 1];

            string criptedKey = Encoding.Default.GetString(criptedBytes);

            try
            {
                for (i = 0; i <= n; i++)
                {
                    n1 = byte.Parse((Encoding.Default.GetBytes(criptedKey.ToCharArray()[i].ToString())[0] >> 4).ToString());
                    n2 = byte.Parse((Encoding.Default.GetBytes(criptedKey.ToCharArray()[i].ToString())[0] & 0xF).ToString());

                    // Resetting t before use gives the same row sequence as Encrypt, which resets
                    // after use. Bytes 0 to 5 use the row pairs 0/1, 2/3, 4/5, 6/7, 0/1 and 2/3.
                    if(t == 8)
                    {
                        t = 0;
                    }

                    h = 0;
                    // This search reverses the table lookup in Encrypt, so each row must hold
                    // every value from 0 to 15 exactly once. A missing value runs h to 16 and
                    // throws, and a repeated value decodes to the wrong nibble.
                    while (n1 != tblVerdade[t, h])
                    {
                        h ++;
                    }

                    n1 = byte.Parse(h.ToString());

                    h = 0;
                    while (n2 != tblVerdade[t + 1, h])
                    {
                        h++;
                    }

                    n2 = byte.Parse(h.ToString());

                    t += 2;

                    decryptedBytes[i] = byte.Parse(((n1 << 4) + n2).ToString());

                }
                return decryptedBytes;
            }
            catch (Exception ex)
            {
                throw ex;
            }

        } 
    }

    // Classe que realiza a Criptografia do Arquivo Inteiro.
    internal class FileEncryptionClass
    {
        // Cria o Rijndael com as chaves e IV
        private static RijndaelManaged CreateCryptObject()
        {
            byte[] saltBytes = Encoding.UTF8.GetBytes("YOUR-SALT-PLACEHOLDER");


            // Cria a Chave
            Rfc2898DeriveBytes key = new Rfc2898DeriveBytes("YOUR-PASSWORD-PLACEHOLDER", saltBytes);
            RijndaelManaged RMCrypto = new RijndaelManaged();

            // Gera o Par de chave e IV para criptografia
            RMCrypto.Key = key.GetBytes(RMCrypto.KeySize / 8);
            RMCrypto.IV = key.GetBytes(RMCrypto.BlockSize / 8);

            return RMCrypto;
        }

        // Método que realiza a Criptografia do arquivo
        internal static void CryptFile(string texto, string cryptFileName)
        {
            byte[] textToEncrypt = Encoding.UTF8.GetBytes(texto);

            // Cria o Arquivo de destino
            using (System.IO.FileStream fsCrypt = new FileStream(cryptFileName, FileMode.Create, FileAccess.Write))
            {

                // Criptografa o Arquivo de saída de acordo com as chaves informadas no móduo Rijndael
                RijndaelManaged RMCrypto = CreateCryptObject();
                // Executa a Criptografia, esta classe realiza a Criptografia de subclasses 
                // ex: StreamReader, StreamWriter, BinaryReader, BinaryWriter
                ICryptoTransform encryptor = RMCrypto.CreateEncryptor();

                // Disposing the CryptoStream writes the final padded block, so it must close
                // before the FileStream does. The nested using blocks keep that order.
                using (CryptoStream cs = new CryptoStream(fsCrypt, encryptor, CryptoStreamMode.Write))
                {
                    cs.Write(textToEncrypt, 0, textToEncrypt.Length); // Grava a string para criptografar no stream de criptografa para que grave o arquivo criptografado
                }
            }
        }


        // Métado que realiza a Decriptografia do arquivo
        internal static string DecryptFile(string sourceFileName)
        {

            // Lê o arquivo que está criptografado
            using (FileStream fsSource = new FileStream(sourceFileName, FileMode.Open, FileAccess.Read))
            {
                // Executa a Criptografia, esta classe realiza a DeCriptografia de subclasses 
                // ex: StreamReader, StreamWriter, BinaryReader, BinaryWriter
                RijndaelManaged RMCrypto = CreateCryptObject();
                ICryptoTransform decryptor = RMCrypto.CreateDecryptor();


                using (CryptoStream cs = new CryptoStream(fsSource, decryptor, CryptoStreamMode.Read))
                {

                    // Faz a leitura do arquivo
                    byte[] decryptedText = new byte[fsSource.Length];
                    // The buffer is sized to the ciphertext, which the default padding makes
                    // longer than the plaintext. A 186-byte ASCII record is stored as 192 bytes,
                    // so six trailing zero bytes decode to '\0' after the record, where LeRegistro
                    // never reads.
                    cs.Read(decryptedText, 0, decryptedText.Length);
                    return Encoding.UTF8.GetString(decryptedText);

                }
            }
        }
    }
    
     /// <summary>
     /// These numbers are written into the record as "01" and "02" and read back by number, so
     /// changing them breaks the reading of existing files.
     /// </summary>
     public enum TipoDocumento {CNPJ = 1, CPF = 2};
}
