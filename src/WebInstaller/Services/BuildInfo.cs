using System;
using System.Reflection;

namespace ZalbeVik.WebInstaller.Services
{
    /// <summary>
    /// qual produto este instalador deve instalar, sem perguntar nada a pessoa:
    /// a variavel de ambiente da maquina ou a familia gravada no binario.
    /// </summary>
    public static class BuildInfo
    {
        /// <summary>metadado gravado no csproj (&lt;AssemblyMetadata&gt;) de cada executavel.</summary>
        public const string ChaveFamilia = "FamiliaPadrao";

        /// <summary>
        /// variavel de ambiente de maquina. quando preenchida, sobrescreve a familia gravada
        /// no binario.
        /// </summary>
        public const string VariavelDeAmbiente = "ENV_CONFIG";

        /// <summary>a familia que vale: primeiro o ambiente, depois o binario, depois a generica.</summary>
        public static string FamiliaEfetiva()
        {
            return Escolher(Environment.GetEnvironmentVariable(VariavelDeAmbiente), FamiliaCompilada());
        }

        /// <summary>
        /// regra isolada da variavel de ambiente: testada sem mexer na maquina de quem testa.
        /// branco conta como ausente em qualquer uma das fontes.
        /// </summary>
        public static string Escolher(string doAmbiente, string doBinario)
        {
            // Any non-blank ENV_CONFIG wins over the binary. For example, (" loja ", "x") gives
            // "loja", ("  ", " x ") gives "x", and (null, "") gives "generico".
            if (!string.IsNullOrWhiteSpace(doAmbiente))
            {
                return doAmbiente.Trim();
            }

            if (!string.IsNullOrWhiteSpace(doBinario))
            {
                return doBinario.Trim();
            }

            return "generico";
        }

        /// <summary>familia gravada no binario em execucao.</summary>
        public static string FamiliaCompilada()
        {
            // The metadata value may be empty. It is passed on as is, and Escolher turns a blank
            // value into "generico".
            return LerMetadado(Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly(), ChaveFamilia)
                   ?? "generico";
        }

        /// <summary>
        /// le um AssemblyMetadataAttribute pela chave. null quando ausente.
        /// </summary>
        public static string LerMetadado(Assembly assembly, string chave)
        {
            if (assembly == null)
            {
                return null;
            }

            foreach (AssemblyMetadataAttribute atributo in assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false))
            {
                // The comparison is ordinal, so the key must match "FamiliaPadrao" including case.
                // The first matching attribute wins.
                if (string.Equals(atributo.Key, chave, StringComparison.Ordinal))
                {
                    return atributo.Value;
                }
            }

            return null;
        }
    }
}
