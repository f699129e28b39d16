/*
 * Parses line-oriented text into import declarations. "#DI" opens a new declaration, "#ADI" opens
 * an addition within it and "#II" opens its tax block, and the markers are compared ignoring case.
 * Every other line of the form key=value goes by case-sensitive key to the current declaration,
 * the current addition or the tax block, and unknown keys or lines without '=' are ignored. A line
 * that needs a block not yet opened throws.
 */
using System;
using System.Collections.Generic;

namespace MelvaRo.Services
{
  public class DeclaracaoDeImportacaoDeserializer
  {
    public List<Conector.DeclaracaoDeImportacao> DesserializaDeclaracoes(string[] linhas)
    {
      var retorno = new List<Conector.DeclaracaoDeImportacao>();
      // Cursors carried from line to line: the declaration and addition that later key=value lines
      // fill.
      Conector.DeclaracaoDeImportacao dI = null;
      Conector.DeclaracaoDeImportacao.adi adi = null;
      char[] delimitador = { '=' };
      
      foreach (var row in linhas)
      {
        var linha = row.ToUpper();
        if (linha == "#DI")
        {
          dI = new Conector.DeclaracaoDeImportacao
          {
            Adicoes = new List<Conector.DeclaracaoDeImportacao.adi>()
          };
          // Resets the addition so keys under a new declaration cannot land in the previous
          // declaration's last addition. The #DI branch has no continue, but its line holds no '='
          // and is skipped below.
          adi = null;
          retorno.Add(dI);
        }
        
        // Any line before the first #DI throws, blank ones included, e.g. input { "", "#DI" }
        // fails on the empty first line.
        if (dI == null) throw new Exception("Erro na leitura do arquivo que contém a Declaração de Importação: Falta a tag #DI");

        if (linha == "#ADI")
        {
          adi = new Conector.DeclaracaoDeImportacao.adi();
          dI.Adicoes.Add(adi);
          continue;
        }
        // A second #II in the same declaration replaces the block and drops the values read before
        // it.
        if (linha == "#II")
        {
          dI.Imposto = new Conector.DeclaracaoDeImportacao.II();
          continue;
        }
        // Split keeps every '=': "xLocDesemb=A=B" yields three parts and only "A" is stored.
        var campo = row.Split(delimitador);
        if (campo.Length >= 2)
        {
          switch (campo[0])
          {
            case "nDI":
              dI.nDI = campo[1];
              break;
            case "dDI":
              dI.dDI = campo[1];
              break;
            case "xLocDesemb":
              dI.xLocDesemb = campo[1];
              break;
            case "UFDesemb":
              dI.UFDesemb = campo[1];
              break;
            case "dDesemb":
              dI.dDesemb = campo[1];
              break;
            case "tpViaTransp":
              dI.tpViaTransp = campo[1];
              break;
            case "vAFRMM":
              dI.vAFRMM = campo[1];
              break;
            case "tpIntermedio":
              dI.tpIntermedio = campo[1];
              break;
            case "CNPJ":
              dI.CNPJ = campo[1];
              break;
            case "UFTerceiro":
              dI.UFTerceiro = campo[1];
              break;
            case "cExportador":
              dI.cExportador = campo[1];
              break;
            // Addition keys require an #ADI earlier in the current declaration.
            case "nAdicao":
              if (adi == null)
                throw new Exception("Erro na leitura do arquivo que contém a Declaração de Importação: Falta a tag #adi");
              adi.nAdicao = campo[1];
              break;
            case "nSeqAdic":
              if (adi == null)
                throw new Exception("Erro na leitura do arquivo que contém a Declaração de Importação: Falta a tag #adi");
              adi.nSeqAdic = campo[1];
              break;
            case "cFabricante":
              if (adi == null)
                throw new Exception("Erro na leitura do arquivo que contém a Declaração de Importação: Falta a tag #adi");
              adi.cFabricante = campo[1];
              break;
            case "vDescDI":
              if (adi == null)
                throw new Exception("Erro na leitura do arquivo que contém a Declaração de Importação: Falta a tag #adi");
              adi.vDescDI = campo[1];
              break;
            case "nDraw":
              if (adi == null)
                throw new Exception("Erro na leitura do arquivo que contém a Declaração de Importação: Falta a tag #adi");
              adi.nDraw = campo[1];
              break;
            // Tax keys require an #II earlier in the current declaration.
            case "vBC":
              if (dI.Imposto == null)
                throw new Exception("Erro na leitura do arquivo que contém a Declaração de Importação: Falta a tag #II");
              dI.Imposto.vBC = campo[1];
              break;
            case "vDespAdu":
              if (dI.Imposto == null)
                throw new Exception("Erro na leitura do arquivo que contém a Declaração de Importação: Falta a tag #II");
              dI.Imposto.vDespAdu = campo[1];
              break;
            case "vII":
              if (dI.Imposto == null)
                throw new Exception("Erro na leitura do arquivo que contém a Declaração de Importação: Falta a tag #II");
              dI.Imposto.vII = campo[1];
              break;
            case "vIOF":
              if (dI.Imposto == null)
                throw new Exception("Erro na leitura do arquivo que contém a Declaração de Importação: Falta a tag #II");
              dI.Imposto.vIOF = campo[1];
              break;
          }
        }
      }
      // Declarations come back in file order; empty input returns an empty list without throwing.
      return retorno;
    }
  }
}
