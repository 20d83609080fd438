using System;
using System.Collections.Generic;
using System.Linq;

namespace EltaRen.Callouts.Llm
{
    /// <summary>The callout templates, built once from <see cref="CalloutTemplateSeed"/>.</summary>
    internal static class CalloutTemplateRegistry
    {
        private static readonly Lazy<List<CalloutTemplate>> _all = new Lazy<List<CalloutTemplate>>(() => CalloutTemplateSeed.All().ToList());

        /// <summary>Every template, in seed order.</summary>
        public static IEnumerable<CalloutTemplate> All() => _all.Value;

        /// <summary>The template with this id (case-insensitive), or null.</summary>
        public static CalloutTemplate FindById(string id) =>
            _all.Value.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));
    }
}
