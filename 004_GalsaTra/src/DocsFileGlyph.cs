/*
 * Sorts a file path into one of eleven kind words and gives each a display label. BaseName
 * normalises slashes and takes the last segment, and Extension takes the lowercase text after the
 * last dot. KindOf checks special names first, then matches the extension against the Families
 * table. KindLabel turns a kind word into its label, and anything unknown, including generic,
 * reads File.
 */
using System;

namespace GalsaTra
{
    public static class DocsFileGlyph
    {
        public const string Php = "php";
        public const string Js = "js";
        public const string Css = "css";
        public const string Html = "html";
        public const string Json = "json";
        public const string Image = "image";
        public const string Text = "text";
        public const string Sql = "sql";
        public const string Config = "config";
        public const string Code = "code";
        public const string Generic = "generic";

        public static string BaseName(string path)
        {
            // Backslashes become slashes and trailing slashes are removed, so "a\b\" yields "b"; a
            // null or blank path yields "".
            var p = (path ?? "").Trim().Replace('\\', '/').TrimEnd('/');
            int slash = p.LastIndexOf('/');
            return slash < 0 ? p : p.Substring(slash + 1);
        }

        public static string Extension(string path)
        {
            var name = BaseName(path).ToLowerInvariant();
            int dot = name.LastIndexOf('.');
            // "archive.tar.gz" gives "gz", "name." gives "", and ".htaccess" gives "htaccess",
            // since a leading dot still counts as the separator.
            return dot >= 0 && dot != name.Length - 1 ? name.Substring(dot + 1) : "";
        }

        public static string KindOf(string path)
        {
            var name = BaseName(path).ToLowerInvariant();
            var ext = Extension(path);
            // Names starting ".env", such as ".env.local", are Config before any extension lookup,
            // even though their extension is "local".
            if (name.StartsWith(".env", StringComparison.Ordinal) || name == "web.config") return Config;
            if (ext.Length == 0)
            {
                switch (name)
                {
                    case "dockerfile":
                    case "makefile":
                    case "procfile":
                    case "vagrantfile":
                    case "gemfile":
                        return Config;
                    case "license":
                    case "licence":
                    case "authors":
                    case "readme":
                    case "notice":
                    case "changelog":
                        return Text;
                }
                // Extensionless names not listed above, in any case, fall to Generic.
                return Generic;
            }
            // The first entry of each family is its kind; the rest are extensions.
            foreach (var family in Families)
                for (int i = 1; i < family.Length; i++)
                    if (family[i] == ext) return family[0];
            // Families are searched in table order and the first match wins; an unlisted extension
            // is Generic.
            return Generic;
        }

        public static string KindLabel(string kind)
        {
            switch (kind)
            {
                case Php: return "PHP file";
                case Js: return "Script";
                case Css: return "Stylesheet";
                case Html: return "Markup file";
                case Json: return "JSON data";
                case Image: return "Image";
                case Text: return "Text document";
                case Sql: return "SQL file";
                case Config: return "Configuration file";
                case Code: return "Source code";
            }
            return "File";
        }

        /// <summary>
        /// Index 0 is the kind word and is skipped when matching. In most families it is repeated
        /// as an extension, but the image, text and code families do not list their kind word as
        /// one.
        /// </summary>
        private static readonly string[][] Families = new string[][]
        {
            new[] { "php", "php", "phtml", "php3", "php4", "php5", "php7", "php8", "phps", "inc" },
            new[] { "js", "js", "mjs", "cjs", "jsx", "ts", "tsx", "mts", "cts" },
            new[] { "css", "css", "scss", "sass", "less", "styl" },
            new[] { "html", "html", "htm", "xhtml", "shtml", "xml", "tpl", "twig", "kit", "vue", "svelte" },
            new[] { "json", "json", "jsonl", "geojson", "webmanifest", "map" },
            new[] { "image", "png", "jpg", "jpeg", "gif", "webp", "svg", "ico", "bmp", "avif", "tif", "tiff", "heic" },
            new[] { "text", "md", "markdown", "txt", "log", "rst", "csv", "tsv", "pdf", "rtf", "doc", "docx" },
            new[] { "sql", "sql", "sqlite", "db" },
            new[] { "config", "ini", "env", "conf", "cfg", "config", "yml", "yaml", "toml", "properties", "htaccess", "htpasswd", "gitignore", "gitattributes", "editorconfig", "npmrc", "lock", "plist" },
            new[] { "code", "py", "rb", "go", "java", "kt", "cs", "c", "cc", "cpp", "cxx", "h", "hh", "hpp", "ino", "rs", "swift", "sh", "bash", "ps1", "psm1", "bat", "cmd", "vb", "lua", "pl", "dart", "scala" }
        };
    }
}
