using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace RoR2BuildAssistant
{
    /// <summary>
    /// Tradução dos termos desta mod, colunas 2-7 de idiomas.tsv (en, es, fr,
    /// de, ru, zh). Em português o texto volta como está. O idioma pode ser
    /// trocado em tempo de execução: a tabela e o cache são refeitos quando a
    /// coluna muda.
    /// </summary>
    internal static class L
    {
        /// <summary>
        /// Index 0 is the Portuguese source text and serves as the lookup key. The array's length,
        /// 7, is also the minimum cell count a TSV row needs to be loaded at all.
        /// </summary>
        private static readonly string[] Columns = { "pt", "en", "es", "fr", "de", "ru", "zh" };
        private static List<string[]> rows;
        /// <summary>
        /// A value of -1 means no table is built for the current language. It is the starting value
        /// and is set again whenever Portuguese is chosen.
        /// </summary>
        private static int column = -1;
        private static string languageSeen;
        private static Regex pattern;
        private static Dictionary<string, string> map;
        private static readonly Dictionary<string, string> Cache = new Dictionary<string, string>();

        public static string Tr(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            int wanted = CurrentColumn();
            // Zero covers Portuguese and a failure to read the game's language. In both cases the
            // text passes through untouched and nothing is built.
            if (wanted <= 0) return text;
            if (wanted != column) Build(wanted);
            if (pattern == null) return text;
            string found;
            if (Cache.TryGetValue(text, out found)) return found;
            // The alternation is ordered longest key first. Where two keys start at the same
            // place, the longer one wins instead of a shorter prefix.
            found = pattern.Replace(text, match => { string hit; return map.TryGetValue(match.Value, out hit) ? hit : match.Value; });
            // The cache is not trimmed entry by entry. Once it holds more than 4000 texts, it is
            // emptied completely before the new one is stored.
            if (Cache.Count > 4000) Cache.Clear();
            Cache[text] = found;
            return found;
        }

        // Column 0 = Portuguese is a valid answer here and must not fall through
        // to the English default below.
        private static int CurrentColumn()
        {
            string now;
            try { now = RoR2.Language.currentLanguageName ?? string.Empty; }
            catch (Exception) { return 0; }
            // An unchanged language name skips all the prefix tests below. A column of -1 is
            // reported as 0.
            if (now == languageSeen) return column < 0 ? 0 : column;
            languageSeen = now;
            string l = now.ToLowerInvariant();
            // Forgetting the column here makes the next non-Portuguese language rebuild its table.
            // The loaded rows are kept, so a rebuild only redoes the map and the regex.
            if (l.StartsWith("pt")) { column = -1; return 0; }
            if (l.StartsWith("es")) return 2;
            if (l.StartsWith("fr")) return 3;
            if (l.StartsWith("de")) return 4;
            if (l.StartsWith("ru")) return 5;
            if (l.StartsWith("zh")) return 6;
            return 1;
        }

        private static void Build(int wanted)
        {
            column = wanted;
            Cache.Clear();
            pattern = null;
            map = new Dictionary<string, string>();
            if (rows == null) rows = Load();
            foreach (string[] r in rows)
                if (r.Length > wanted && r[0].Length >= 2 && !string.IsNullOrEmpty(r[wanted]))
                    map[r[0]] = r[wanted];
            // The column stays set even when no entries were found. Later calls then return text
            // unchanged, with pattern null, instead of rebuilding on every call.
            if (map.Count == 0) return;
            IEnumerable<string> parts = map.Keys.OrderByDescending(key => key.Length).Select(key =>
            {
                string part = Regex.Escape(key);
                // The \p{L} lookarounds are added only at ends that are letters. They stop "dano"
                // from matching inside "danos", while a key ending in punctuation can still match
                // next to anything.
                if (char.IsLetter(key[0])) part = "(?<!\\p{L})" + part;
                if (char.IsLetter(key[key.Length - 1])) part += "(?!\\p{L})";
                return part;
            });
            pattern = new Regex(string.Join("|", parts), RegexOptions.CultureInvariant);
        }

        // Every TSV in the assembly merges, so the same code keeps working when a
        // translation arrives in a new file with its own header.
        private static List<string[]> Load()
        {
            List<string[]> found = new List<string[]>();
            Assembly assembly = Assembly.GetExecutingAssembly();
            // Only resources whose names start with "idiomas" and end with ".tsv" are read. The
            // rows from all of them are appended in the order the resources are listed.
            foreach (string name in assembly.GetManifestResourceNames().Where(name => name.StartsWith("idiomas") && name.EndsWith(".tsv")))
                using (Stream raw = assembly.GetManifestResourceStream(name))
                using (StreamReader reader = new StreamReader(raw, Encoding.UTF8))
                {
                    bool first = true;
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // The first line of every file is a header and never becomes a row.
                        if (first) { first = false; continue; }
                        if (line.Length == 0) continue;
                        string[] cells = line.Split('\t');
                        if (cells.Length < Columns.Length) continue;
                        // The two characters backslash and n in a cell become a real line break.
                        found.Add(cells.Select(cell => cell.Replace("\\n", "\n")).ToArray());
                    }
                }
            return found;
        }
    }
}
