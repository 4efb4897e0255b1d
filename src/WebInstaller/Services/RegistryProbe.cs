using System;
using System.IO;
using Microsoft.Win32;

namespace ZalbeVik.WebInstaller.Services
{
    /// <summary>
    /// onde o produto foi instalado, pelas entradas de desinstalacao que o setup registra.
    /// </summary>
    public static class RegistryProbe
    {
        private const string ChaveUninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        public static bool IsInstalled(string exeName)
        {
            return GetInstallLocation(exeName) != null;
        }

        /// <summary>
        /// a pasta de uma entrada cujo InstallLocation contem exeName: usuario e maquina,
        /// visoes de 32 e 64 bits. null quando nenhuma.
        /// </summary>
        public static string GetInstallLocation(string exeName)
        {
            if (string.IsNullOrEmpty(exeName))
            {
                return null;
            }

            foreach (RegistryHive raiz in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            {
                foreach (RegistryView visao in new[] { RegistryView.Registry32, RegistryView.Registry64 })
                {
                    string pasta = Procurar(raiz, visao, exeName);
                    if (pasta != null)
                    {
                        return pasta;
                    }
                }
            }

            return null;
        }

        private static string Procurar(RegistryHive raiz, RegistryView visao, string exeName)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(raiz, visao))
                using (RegistryKey uninstall = baseKey.OpenSubKey(ChaveUninstall))
                {
                    if (uninstall == null)
                    {
                        return null;
                    }

                    foreach (string nome in uninstall.GetSubKeyNames())
                    {
                        using (RegistryKey entrada = uninstall.OpenSubKey(nome))
                        {
                            string pasta = entrada?.GetValue("InstallLocation") as string;
                            if (!string.IsNullOrEmpty(pasta) && File.Exists(Path.Combine(pasta, exeName)))
                            {
                                return pasta;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // ramo sem permissao de leitura: as outras visoes ainda podem ter a entrada
            }

            return null;
        }
    }
}
