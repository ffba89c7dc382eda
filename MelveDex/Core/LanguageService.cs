using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MelveDex.Core
{
    /// <summary>The languages a plug-in may be set to: the neutral cultures that the runtime knows.</summary>
    public static class LanguageService
    {
        /// <summary>A language by its English name and its two-letter ISO 639-1 code.</summary>
        public class Language
        {
            public string Name { get; set; }
            public string Code { get; set; }
        }

        public static List<Language> GetLangList() =>
            CultureInfo.GetCultures(CultureTypes.NeutralCultures)
                .Where(c => c.TwoLetterISOLanguageName.Length == 2)
                .Select(c => new Language { Name = c.EnglishName, Code = c.TwoLetterISOLanguageName })
                .ToList();
    }
}
