namespace WelvoNix.Models
{
    /// <summary>
    /// Catalog entry read case-insensitively from catalogo.json. Every string defaults to empty, so
    /// a field missing from the JSON never leaves null.
    /// </summary>
    public class RevitPlugin
    {
        public string Id { get; set; } = string.Empty;
        public string Nome { get; set; } = string.Empty;
        public string Descricao { get; set; } = string.Empty;
        public string Versao { get; set; } = string.Empty;
        public string UrlDownload { get; set; } = string.Empty;
        public string LogoPathData { get; set; } = string.Empty;
        public string LogoImage { get; set; } = string.Empty;

        /// <summary>
        /// SHA-256 (hex) do arquivo .zip publicado no catálogo para integridade do download.
        /// </summary>
        public string Sha256 { get; set; } = string.Empty;
    }
}
