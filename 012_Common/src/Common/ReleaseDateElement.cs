/*
 * Wraps one DateTime as a package element, compared by value and rendered through
 * XmlEngine.GetXml.
 */
using System;
using Newtonsoft.Json;

namespace Telrevex.XmlPackageProcessor
{
    [Serializable]
    public class ReleaseDateElement : IElement
    {
        /// <summary>
        /// Defaults to the local time at construction, so two instances created at different
        /// moments and never assigned compare unequal.
        /// </summary>
        private DateTime date = DateTime.Now;

        public DateTime Date
        {
            get { return this.date; }
            set { this.date = value; }
        }

        public override bool Equals(Object obj)
        {
            ReleaseDateElement orelease = obj as ReleaseDateElement;
            bool identical = false;
            if (orelease != null)
            {
                // DateTime equality compares ticks only, so the same ticks with a different
                // DateTimeKind still match.
                identical = Object.Equals(this.Date, orelease.Date);
            }
            return identical;
        }

        public override string ToString()
        {
            return XmlEngine.GetXml(this);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public string ElementName
        {
            get { return "ReleaseDate"; }
        }
    }
}
