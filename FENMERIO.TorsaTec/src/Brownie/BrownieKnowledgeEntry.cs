using System;
using System.Runtime.Serialization;
using Azure;
using Azure.Data.Tables;
using FENMERIO.TorsaTec.Core;

namespace FENMERIO.TorsaTec.Brownie
{
    /// <summary>
    /// One question and answer of a bot, stored as a row of the bot's table (PartitionKey is the
    /// bot). The vector is stored only as VectorBase64; the members marked IgnoreDataMember live in
    /// the browser only.
    /// </summary>
    public class BrownieKnowledgeEntry : ITableEntity
    {
        private string _VectorBase64;

        public string PartitionKey { get; set; }
        // A new entry, such as one imported from a spreadsheet, gets its own key.
        public string RowKey { get; set; } = Guid.NewGuid().ToString();
        public DateTimeOffset? Timestamp { get; set; }
        public ETag ETag { get; set; }

        public string RefId { get; set; }
        /// <summary>
        /// Question and Answer are edited inline on the page; changing a value already set marks
        /// the entry dirty, so "save all" picks it up. Filling an empty one, as reading a row
        /// does, does not.
        /// </summary>
        public string Question { get => _Question; set => _Question = Edit(_Question, value); }
        public string Answer { get => _Answer; set => _Answer = Edit(_Answer, value); }
        private string _Question;
        private string _Answer;

        private string Edit(string old, string value)
        {
            IsDirty |= old != null && old != value;
            return value;
        }

        public string QuestionGroup { get; set; }
        public string Url { get; set; }
        public string Image { get; set; }
        public string UserEmail { get; set; }
        public string CreatorUserEmail { get; set; }
        public string GeneratedStory { get; set; }
        public bool IsDisabled { get; set; }

        /// <summary>
        /// The embedding of GeneratedStory in EmbeddingsChunk's encoding; a new value drops the
        /// decompressed vector.
        /// </summary>
        public string VectorBase64
        {
            get => _VectorBase64;
            set
            {
                if (_VectorBase64 != value)
                {
                    _VectorBase64 = value;
                    Embeddings = null;
                    EmbeddingsMagnitude = null;
                }
            }
        }

        [IgnoreDataMember]
        public double[] Embeddings { get; private set; }

        [IgnoreDataMember]
        public double? EmbeddingsMagnitude { get; private set; }

        /// <summary>
        /// Edited in the browser and not yet saved.
        /// </summary>
        [IgnoreDataMember]
        public bool IsDirty { get; set; }

        /// <summary>
        /// Times the entry was used, read from knowledge tracking.
        /// </summary>
        [IgnoreDataMember]
        public int HitCount { get; set; }

        [IgnoreDataMember]
        public double? LastCompareScore { get; set; }

        public BrownieKnowledgeEntry()
        {
        }

        public void EnsuresVectorDecompressed()
        {
            if (Embeddings == null && !string.IsNullOrEmpty(VectorBase64))
            {
                Embeddings = EmbeddingsChunk.Decompress(VectorBase64);
                EmbeddingsMagnitude = EmbeddingsChunk.Magnitude(Embeddings);
            }
        }

        /// <summary>
        /// Compares this entry's vector with the given one and keeps the result in
        /// LastCompareScore; null when the entry has no vector.
        /// </summary>
        public double? CosineSimilarity(double[] vector, double magnitude)
        {
            EnsuresVectorDecompressed();
            LastCompareScore = Embeddings == null
                ? null
                : EmbeddingsChunk.CosineSimilarity(Embeddings, vector, EmbeddingsMagnitude.Value, magnitude);
            return LastCompareScore;
        }

        /// <summary>
        /// Starts a link so its input shows; the user completes the address.
        /// </summary>
        public void AddLink()
        {
            Url = "https://";
            IsDirty = true;
        }

        public void RemoveLink()
        {
            Url = null;
            IsDirty = true;
        }
    }
}
