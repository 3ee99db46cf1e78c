/*
 * Holds one news item in plain public fields, and Date is nullable, so an entry can have no parsed
 * date.
 */
using System;

namespace Elnolix.Launcher.Services
{
    public sealed class NewsEntry
    {
        public DateTime? Date;
        public string DateText;
        public string Title;
        public string Summary;
        public string Link;
    }
}
