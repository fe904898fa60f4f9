// Stand-in for the recovery engine's client library (AsyncClient): notifications, progress
// records, highlighted search words and the product features.
using System.Collections.Generic;
using AsyncClient.DataTypes.Enums;

namespace AsyncClient.DataTypes.Full
{
    /// <summary>A state change reported by the engine.</summary>
    public class Notify
    {
        public NotifyCode Code;
        /// <summary>Extra text ("ip;port" for ConnectionLost).</summary>
        public string Description = "";
    }

    /// <summary>Progress of a parse or a save.</summary>
    public class Progress
    {
        public string Action = "";
        /// <summary>Percent of 100.</summary>
        public double Percent;
    }

    /// <summary>Progress of a save with its report rows.</summary>
    public class ProgressEx
    {
        public string Action = "";
        public int Percent;
        public uint ReadAverage;
        public List<ReportRow> Report;
    }

    /// <summary>One counter of a progress report.</summary>
    public class ReportRow
    {
        public string Description;
        public uint Number;
        public string XmlPath;
    }

    /// <summary>Corruption record; the stand-in never sends one.</summary>
    public class Corruption
    {
    }

    /// <summary>Search terms found in the fields of one message.</summary>
    public class HighlightedWords
    {
        public List<string> FoundInFrom = new List<string>();
        public List<string> FoundInTo = new List<string>();
        public List<string> FoundInCc = new List<string>();
        public List<string> FoundInBcc = new List<string>();
        public List<string> FoundInSent = new List<string>();
        public List<string> FoundInSubject = new List<string>();
        public List<string> FoundInBody = new List<string>();
        public List<string> FoundInAttachName = new List<string>();
        /// <summary>Bit mask of the fields searched.</summary>
        public int ResultsFoundIn;
    }

    /// <summary>What the engine can do.</summary>
    public class ProductFeatures
    {
        public bool OpenFile;
        public bool SaveFile;
        public bool SavePartition;
    }
}
