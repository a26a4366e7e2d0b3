/*
 * Holds a bot's display text, model limits, flags and persona prompts. EnsuresSettingsValid
 * repairs the object in place: it sets a token limit, adds a persona when there is none, and fills
 * each persona's blank fields with the defaults declared here. EnsurePromptsAreValid changes
 * nothing; it walks the personas in list order and returns the first problem as a message for the
 * user, or null. A caller that wants defaults in place before the check must call the repair
 * first.
 */
using System;
using System.Collections.Generic;
using FENMERIO.TorsaTec.PromptTemplate;

namespace FENMERIO.TorsaTec.Brownie
{
    /// <summary>
    /// A bot's settings as the gateway stores them.
    /// </summary>
    public class BrownieSettings
    {
        /// <summary>
        /// The bot's system prompt (plain text) and its final prompt, a Handlebars template that
        /// turns {{user_question}} into the text sent to the model.
        /// </summary>
        public class PersonaPrompt
        {
            public string Title { get; set; }
            public string Description { get; set; }
            public string Prompt { get; set; }
            /// <summary>
            /// A new persona starts with the bare template, whose output is just the user's
            /// question.
            /// </summary>
            public string FinalPrompt { get; set; } = DEFAULT_FINAL_PROMPT;
        }

        public const string DEFAULT_FINAL_PROMPT = "{{user_question}}";
        public const int DEFAULT_MAX_TOKENS = 1000;
        public const string DEFAULT_PERSONA_PROMPT = @"Assistant is a professional and friendly customer support chatbot.
System is providing <knowledge> from internal company knowledge base.
User is an employee of the company.
Assistant must refer to <knowledge> provided by system to answer user question.
Be concise and only answer the user question.
If Assistant does not know the answer, assistant must answer I don't know.
If <knowledge> contains content in bracket, such as [Person Name <AA-BB-CC/0123>] - retain that format.

At the end of assistant answer, cite all knowledge ids used in this format: [REF-1], [REF-2]...";

        public string Name { get; set; }
        public string Description { get; set; }
        public string Icon { get; set; }
        public string H1 { get; set; }
        public string H2 { get; set; }
        public string PromptBox { get; set; }
        public string Disclaimer { get; set; }
        /// <summary>
        /// A new object starts at 1000 tokens, and EnsuresSettingsValid resets stored values of
        /// zero or below.
        /// </summary>
        public int HyperParameter_MaxTokens { get; set; } = DEFAULT_MAX_TOKENS;
        public double HyperParameter_Temperature { get; set; }
        public bool Flag_ReadOnly { get; set; }
        public bool Flag_MatchAll { get; set; }
        public bool Flag_MergePDF { get; set; }
        public bool Flag_UseAllPDFPages { get; set; }
        public bool Flag_DontClassify { get; set; }
        public List<PersonaPrompt> Prompt_PersonaList { get; set; } = new List<PersonaPrompt>();

        /// <summary>
        /// Fills what stored settings may lack: token limit, at least one persona, and each
        /// persona's prompts.
        /// </summary>
        public void EnsuresSettingsValid()
        {
            // For example, 0 or -5 becomes 1000, and any positive value is kept as stored.
            if (HyperParameter_MaxTokens <= 0)
            {
                HyperParameter_MaxTokens = DEFAULT_MAX_TOKENS;
            }

            // A null list is replaced and null entries are dropped, so the loop below can read
            // each persona's fields.
            Prompt_PersonaList ??= new List<PersonaPrompt>();
            Prompt_PersonaList.RemoveAll(p => p == null);
            // Only an empty list gets the default persona, and the loop that follows fills its
            // prompts.
            if (Prompt_PersonaList.Count == 0)
            {
                Prompt_PersonaList.Add(new PersonaPrompt
                {
                    Title = "Default Persona",
                    Description = "Answers from the bot's knowledge and cites it"
                });
            }

            foreach (var persona in Prompt_PersonaList)
            {
                // Blank means null, empty or whitespace only; each blank field gets its default,
                // and filled fields are left as they are.
                if (string.IsNullOrWhiteSpace(persona.Title))
                {
                    persona.Title = "Persona";
                }
                if (string.IsNullOrWhiteSpace(persona.Prompt))
                {
                    persona.Prompt = DEFAULT_PERSONA_PROMPT;
                }
                if (string.IsNullOrWhiteSpace(persona.FinalPrompt))
                {
                    persona.FinalPrompt = DEFAULT_FINAL_PROMPT;
                }
            }
        }

        /// <summary>
        /// Null when every persona has a title and a system prompt, and its final prompt compiles
        /// and puts {{user_question}} into its output; otherwise the message for the user.
        /// </summary>
        public string EnsurePromptsAreValid()
        {
            // A null or empty list fails at once, before any persona is checked.
            if (Prompt_PersonaList == null || Prompt_PersonaList.Count == 0)
            {
                return "The bot needs at least one persona.";
            }

            // Plain template text is unlikely to hold the marker, so finding it in the output
            // shows that the template placed user_question there.
            const string marker = "\u0001user_question\u0001";
            foreach (var persona in Prompt_PersonaList)
            {
                if (string.IsNullOrWhiteSpace(persona.Title))
                {
                    return "Every persona needs a title.";
                }
                if (string.IsNullOrWhiteSpace(persona.Prompt))
                {
                    return $"Persona '{persona.Title}': the system prompt is empty.";
                }
                if (string.IsNullOrWhiteSpace(persona.FinalPrompt))
                {
                    // In an interpolated string, quadruple braces print as {{user_question}}.
                    return $"Persona '{persona.Title}': the final prompt is empty; it must contain {{{{user_question}}}}.";
                }

                string rendered;
                try
                {
                    // Any exception raised while compiling or rendering is reported as an invalid
                    // template, together with its message.
                    rendered = persona.FinalPrompt.RunHandlebars(new { user_question = marker });
                }
                catch (Exception ex)
                {
                    return $"Persona '{persona.Title}': the final prompt is not a valid template: {ex.Message}";
                }

                // A template that compiles but drops the question, such as one that prints only
                // fixed text, fails here.
                if (!rendered.Contains(marker))
                {
                    return $"Persona '{persona.Title}': the final prompt must contain {{{{user_question}}}}, where the user's question goes.";
                }
            }

            // Reached only when every persona passed all the checks.
            return null;
        }
    }
}
