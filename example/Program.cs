using System;
using SmartCardCFGLibrary;

namespace SmartCardCFGExample
{
    // Exemplo que faz o papel do cliente COM da DLL (Binding Tardio)
    // Uso: <arquivo> <nome> <CNPJ|CPF> <documento> <chave> <setor> <bloco> <offset> <qtdDigitos>
    //  ou: <arquivo>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 9 && args.Length != 1)
            {
                Console.Error.WriteLine("Uso: <arquivo> [<nome> <CNPJ|CPF> <documento> <chave> <setor> <bloco> <offset> <qtdDigitos>]");
                return 2;
            }

            // Cria a fachada como o cliente COM, e informa a chave de acesso pela propriedade
            SmartCardFileHandlerFacade fachada = new SmartCardFileHandlerFacade();
            fachada.AccessKey = SmartCardFileHandlerFacade.PRIVATE_FUNCTIONS_ACCESS_KEY;
            try
            {
                // Grava o cartão quando as propriedades são informadas
                if (args.Length == 9)
                    fachada.WriteFile(args[0], args[1], (TipoDocumento)Enum.Parse(typeof(TipoDocumento), args[2]), args[3], args[4],
                        Int16.Parse(args[5]), Int16.Parse(args[6]), Int16.Parse(args[7]), Int16.Parse(args[8]));

                // Lê o cartão e exibe as propriedades
                SmartCardProperties cartao = fachada.ReadFile(args[0]);
                Console.WriteLine("Nome: " + cartao.Nome);
                Console.WriteLine("TipoDocumento: " + cartao.TipoDocumento);
                Console.WriteLine("Documento: " + cartao.Documento);
                Console.WriteLine("ChaveCriptografia: " + cartao.ChaveCriptografia);
                Console.WriteLine("Setor: " + cartao.Setor);
                Console.WriteLine("Bloco: " + cartao.Bloco);
                Console.WriteLine("OffSet: " + cartao.OffSet);
                Console.WriteLine("QtdDigitos: " + cartao.QtdDigitos);
                return 0;
            }
            catch (ArgumentException ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
