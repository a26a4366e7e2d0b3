/*
 * Renders Handlebars templates with one shared compiler that reads Newtonsoft JSON objects and
 * does not HTML-escape output. Each distinct template string is compiled once and cached under its
 * own text.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using HandlebarsDotNet;
using HandlebarsDotNet.Extension.NewtonsoftJson;

namespace FENMERIO.TorsaTec.PromptTemplate
{
    public static class PromptTemplateUtil
    {
        /// <summary>
        /// Concurrent, so first calls with new templates from several threads can insert safely.
        /// </summary>
        static ConcurrentDictionary<string, HandlebarsTemplate<object, object>> _templateCache = new ConcurrentDictionary<string, HandlebarsTemplate<object, object>>();
        static IHandlebars _compiler = null;

        static PromptTemplateUtil()
        {
            _compiler = Handlebars.Create();
            _compiler.Configuration.UseNewtonsoftJson();
            _compiler.Configuration.NoEscape = true;
        }

        /// <summary>
        /// The cache key is the whole template text. If two threads miss at once, both compile and
        /// the later assignment replaces the earlier entry.
        /// </summary>
        public static string RunHandlebars(this string input, object context)
        {
            if (!_templateCache.TryGetValue(input, out var template))
            {
                template = _templateCache[input] = _compiler.Compile(input);
            }

            return template(context);
        }
    }
}
