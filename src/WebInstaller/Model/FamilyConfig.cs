/*
 * Holds a fixed table of installer product families, each with its display label, description,
 * background image, setup script URL, executable name and button colors. The table is keyed by
 * family name and ignores case. TryGet reports whether a family exists, while Get never fails for
 * an unknown name and falls back to the "generico" entry. An entry whose setup script URL is empty
 * counts as a chooser rather than an installable product, and in this table only "generico" is
 * one. SelectableFamilies names the entries offered on that chooser screen.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace ZalbeVik.WebInstaller.Model
{
    public sealed class FamilyConfig
    {
        public string Family { get; set; }
        public string Label { get; set; }
        public string BackgroundImageUrl { get; set; }
        public string IssUrl { get; set; }        // vazio p/ app genérico
        public string ExeName { get; set; }
        public Color ButtonBackground { get; set; }
        public Color ButtonForeground { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Checks IssUrl rather than Family, so any entry given an empty or null script URL would
        /// also act as a chooser.
        /// </summary>
        public bool IsChooser { get { return string.IsNullOrEmpty(IssUrl); } }
    }

    public static class FamilyCatalog
    {
        /// <summary>
        /// Must remain a key of Map, because Get indexes Map with it directly and would throw
        /// KeyNotFoundException otherwise.
        /// </summary>
        public const string DefaultFamily = "generico";

        public static bool TryGet(string family, out FamilyConfig config)
        {
            // A null family becomes the empty string because Dictionary throws on a null key. No
            // entry has an empty key, so a null family returns false with config set to null.
            return Map.TryGetValue(family ?? string.Empty, out config);
        }

        public static FamilyConfig Get(string family)
        {
            FamilyConfig cfg;
            if (TryGet(family, out cfg))
                return cfg;
            // Get("VAREJO") returns the varejo entry through the case-insensitive comparer, while
            // Get("xyz") or Get(null) returns the generico entry.
            return Map[DefaultFamily];
        }

        // Apenas estas três entram na tela de escolha do app Genérico.
        public static readonly string[] SelectableFamilies = { "facil", "gourmet", "varejo" };

        private static Color FromHex(string hex)
        {
            // A string such as "#ec7204" parses to an opaque Color. An unparsable string would
            // make the class's static initialization fail.
            return (Color)ColorConverter.ConvertFromString(hex);
        }

        /// <summary>
        /// Each key matches its entry's Family value.
        /// </summary>
        private static readonly Dictionary<string, FamilyConfig> Map = new Dictionary<string, FamilyConfig>(StringComparer.OrdinalIgnoreCase)
        {
            { "generico", new FamilyConfig {
                Family = "generico",
                Label = "Genérico",
                BackgroundImageUrl = "https://assets.example/images/webinstaller/generico.png",
                IssUrl = "",
                ExeName = "",
                ButtonBackground = FromHex("#fdfbfb"),
                ButtonForeground = FromHex("#90153e"),
                Description = "Sistema de PDV completo e em nuvem. Escolha o segmento e experimente grátis, sem compromisso e sem custos iniciais!"
            } },
            { "facil", new FamilyConfig {
                Family = "facil",
                Label = "Fácil",
                BackgroundImageUrl = "https://assets.example/images/webinstaller/facil.png",
                IssUrl = "https://assets.example/downloads/setup_facil.iss",
                ExeName = "zalbevikWindowsNuvemAzureGestaoFacil.exe",
                ButtonBackground = FromHex("#fdfbfb"),
                ButtonForeground = FromHex("#ec7204"),
                Description = "Aplicativo para maquininha SmartPOS e Windows, com recursos de cadastro de produtos, vendas, relatórios em tempo real, além de pagamentos em cartão e Pix. Fácil e prático!"
            } },
            { "gourmet", new FamilyConfig {
                Family = "gourmet",
                Label = "Gourmet",
                BackgroundImageUrl = "https://assets.example/images/webinstaller/gourmet.png",
                IssUrl = "https://assets.example/downloads/setup_gourmet.iss",
                ExeName = "zalbevikWindowsNuvemAzure.exe",
                ButtonBackground = FromHex("#fdfbfb"),
                ButtonForeground = FromHex("#c2231b"),
                Description = "Tenha uma gestão prática e completa com o sistema para restaurantes e bares. Funcionalidades como, controle de mesas, comandas, delivery, cardápio digital, setor financeiro, controle de estoque, caixa e muito mais."
            } },
            { "varejo", new FamilyConfig {
                Family = "varejo",
                Label = "Varejo",
                BackgroundImageUrl = "https://assets.example/images/webinstaller/varejo.png",
                IssUrl = "https://assets.example/downloads/setup_varejo.iss",
                ExeName = "zalbevikWindowsNuvemAzureVarejo.exe",
                ButtonBackground = FromHex("#fdfbfb"),
                ButtonForeground = FromHex("#15b5c6"),
                Description = "Tenha um sistema para sua loja, distribuidora, minimercado ou qualquer outro do segmento do varejo. Uma gestão completa com controle de caixa, vendas, estoque, setor financeiro e até emissão de notas fiscais."
            } },
        };
    }
}
