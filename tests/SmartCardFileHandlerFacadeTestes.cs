/*
 * Tests for the card facade, run against a temporary file path. xUnit builds a new instance for
 * each test case, so every case gets its own path and Dispose removes the file afterwards. The
 * tests cover four things: a write followed by a read returning the same values, rejection when
 * the access key is wrong or missing, one message for each validation rule with no file left
 * behind, and reading a file that does not exist.
 */
using System;
using System.IO;
using SmartCardCFGLibrary;
using Xunit;

namespace SmartCardCFGLibrary.Tests
{
    // Testes da fachada pública da DLL, cada um com o seu arquivo temporário
    public class SmartCardFileHandlerFacadeTestes : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so the name is unique for each
        /// instance; the file itself is only created by a write.
        /// </summary>
        private readonly string _arquivo = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".dat");

        public void Dispose()
        {
            // File.Delete does not throw when the file is missing, so this also works for tests
            // that never created it.
            File.Delete(_arquivo);
        }

        // Grava o cartão e lê de volta todas as propriedades, a chave com bytes acima de 0x80 e a chave curta
        [Theory]
        [InlineData("José da Silva", TipoDocumento.CPF, "01234567890", "A0A1A2A3A4A5", "A0A1A2A3A4A5")]
        [InlineData("Empresa Ltda", TipoDocumento.CNPJ, "12345678000190", "A1", "0000000000A1")]
        public void GravaELeCartao(string nome, TipoDocumento tipo, string documento, string chave, string chaveLida)
        {
            SmartCardFileHandlerFacade fachada = new SmartCardFileHandlerFacade();
            // Without this key the write is rejected, as RecusaChaveDeAcessoInvalida shows.
            fachada.AccessKey = SmartCardFileHandlerFacade.PRIVATE_FUNCTIONS_ACCESS_KEY;

            // Each of 15, 3, 27 and 20 is the upper bound of its range in the validation messages
            // (sector 0–15, block 0–3, offset 0–27, digits 4–20), so the round trip covers the
            // edges.
            Assert.True(fachada.WriteFile(_arquivo, nome, tipo, documento, chave, 15, 3, 27, 20));
            SmartCardProperties cartao = fachada.ReadFile(_arquivo);

            Assert.Equal(nome, cartao.Nome);
            Assert.Equal(tipo, cartao.TipoDocumento);
            Assert.Equal(documento, cartao.Documento);
            // A short key is read back padded on the left with zeros to 12 characters, for example
            // "A1" becomes "0000000000A1", so the check uses chaveLida rather than chave.
            Assert.Equal(chaveLida, cartao.ChaveCriptografia);
            Assert.Equal(15, cartao.Setor);
            Assert.Equal(3, cartao.Bloco);
            Assert.Equal(27, cartao.OffSet);
            Assert.Equal(20, cartao.QtdDigitos);
        }

        // Outra chave de acesso, ou nenhuma, é recusada na gravação e na leitura
        [Theory]
        [InlineData(null)]
        [InlineData("OUTRA-CHAVE")]
        public void RecusaChaveDeAcessoInvalida(string chaveDeAcesso)
        {
            // The file is written first with the valid key so that the failures below come from
            // the key check, not from the missing-file error.
            new SmartCardFileHandlerFacade(SmartCardFileHandlerFacade.PRIVATE_FUNCTIONS_ACCESS_KEY)
                .WriteFile(_arquivo, "Nome", TipoDocumento.CPF, "12345678901", "A1", 1, 1, 1, 4);
            // For the null case the parameterless constructor leaves AccessKey unset.
            SmartCardFileHandlerFacade fachada = chaveDeAcesso == null ? new SmartCardFileHandlerFacade() : new SmartCardFileHandlerFacade(chaveDeAcesso);

            ArgumentException erroGravacao = Assert.Throws<ArgumentException>(() => fachada.WriteFile(_arquivo, "Outro", TipoDocumento.CPF, "12345678901", "A1", 1, 1, 1, 4));
            ArgumentException erroLeitura = Assert.Throws<ArgumentException>(() => fachada.ReadFile(_arquivo));

            Assert.Equal("Chave de Acesso Inválida.", erroGravacao.Message);
            Assert.Equal("Chave de Acesso Inválida.", erroLeitura.Message);
        }

        // Cada regra de ValidaPropriedades recusa o cartão e nada é gravado
        [Theory]
        [InlineData("Nome", TipoDocumento.CPF, "1234567890A", "A1", 1, 1, 1, 4, "Documento Inválido. Por favor, informe apenas números.")]
        [InlineData("Nome", TipoDocumento.CNPJ, "12345678901", "A1", 1, 1, 1, 4, "Documento Inválido. CNPJ deve ser preenchido com 14 dígitos.")]
        [InlineData("Nome", TipoDocumento.CPF, "1234567890", "A1", 1, 1, 1, 4, "Documento Inválido. CPF deve ser preenchido com 11 dígitos.")]
        [InlineData("", TipoDocumento.CPF, "12345678901", "A1", 1, 1, 1, 4, "O número de caracteres para compor o nome deve ser entre 1 e 150.")]
        [InlineData("Nome", TipoDocumento.CPF, "12345678901", "A1", 16, 1, 1, 4, "O setor deve ser informado com um número entre 0 e 15.")]
        [InlineData("Nome", TipoDocumento.CPF, "12345678901", "A1", 1, -1, 1, 4, "O bloco deve ser informado com um número entre 0 e 3.")]
        [InlineData("Nome", TipoDocumento.CPF, "12345678901", "A1", 1, 1, 28, 4, "O offset deve ser informado com um número entre 0 e 27.")]
        [InlineData("Nome", TipoDocumento.CPF, "12345678901", "A1", 1, 1, 1, 3, "A quantidade de dígitos deve ser informada com um número entre 4 e 20.")]
        [InlineData("Nome", TipoDocumento.CPF, "12345678901", "A0A1A2A3A4A5A", 1, 1, 1, 4, "A chave deve ser informada com 12 caracteres hexadecimais.")]
        [InlineData("Nome", TipoDocumento.CPF, "12345678901", "A0A1A2A3A4AG", 1, 1, 1, 4, "A chave deve ser informada com 12 caracteres hexadecimais.")]
        [InlineData("Nome", TipoDocumento.CPF, "12345678901", "A0A1A2A3A4A ", 1, 1, 1, 4, "A chave deve ser informada com 12 caracteres hexadecimais.")]
        public void RecusaPropriedadesInvalidas(string nome, TipoDocumento tipo, string documento, string chave, int setor, int bloco, int offSet, int qtdDigitos, string mensagem)
        {
            SmartCardFileHandlerFacade fachada = new SmartCardFileHandlerFacade(SmartCardFileHandlerFacade.PRIVATE_FUNCTIONS_ACCESS_KEY);

            // The casts are needed because InlineData supplies ints. Each failing case has one
            // value just outside its range, such as sector 16 or block −1.
            ArgumentException erro = Assert.Throws<ArgumentException>(() => fachada.WriteFile(_arquivo, nome, tipo, documento, chave, (Int16)setor, (Int16)bloco, (Int16)offSet, (Int16)qtdDigitos));

            Assert.Equal(mensagem, erro.Message);
            // Because each case has a fresh path, this proves validation rejects the input before
            // any file is written.
            Assert.False(File.Exists(_arquivo));
        }

        // A leitura de um arquivo inexistente é recusada
        [Fact]
        public void RecusaArquivoInexistente()
        {
            // This test never writes _arquivo, so the path does not exist.
            ArgumentException erro = Assert.Throws<ArgumentException>(() => new SmartCardFileHandlerFacade(SmartCardFileHandlerFacade.PRIVATE_FUNCTIONS_ACCESS_KEY).ReadFile(_arquivo));

            Assert.Equal("O arquivo informado não existe.", erro.Message);
        }
    }
}
