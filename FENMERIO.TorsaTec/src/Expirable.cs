/*
 * Wraps a value with an absolute expiry, and reading Value at or after that instant throws, so
 * callers should check IsValid first.
 */
using System;

namespace FENMERIO.TorsaTec
{
    public class Expirable<T>
    {
        public DateTimeOffset Expiry { get; private set; }

        /// <summary>
        /// DateTimeOffset comparison uses the UTC instant, so an expiry built from the local Now
        /// still compares correctly here.
        /// </summary>
        public bool IsValid { get => DateTimeOffset.UtcNow < Expiry; }

        private T _Value;
        public T Value
        {
            get
            {
                if (!IsValid)
                    throw new Exception("Expired");
                return _Value;
            }
        }

        public Expirable(T value, DateTimeOffset absoluteExpiry)
        {
            this.Expiry = absoluteExpiry;
            this._Value = value;
        }

        /// <summary>
        /// A secondsUntilExpired of zero or less makes the value already expired on its first read.
        /// </summary>
        public Expirable(T value, int secondsUntilExpired)
        {
            this.Expiry = DateTimeOffset.Now.AddSeconds(secondsUntilExpired);
            this._Value = value;
        }
    }
}
