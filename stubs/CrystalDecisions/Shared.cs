/*
 * Imitates Crystal Reports shared types and report-source caching members, plus a list base whose
 * enumeration runs over a copy so the in-memory report model can be changed inside loops.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CrystalDecisions.CrystalReports.Engine;

namespace CrystalDecisions.Shared
{
    /// <summary>
    /// Empty in this stub, unlike the engine's ExportOptions, which carries export format and
    /// destination settings.
    /// </summary>
    public class ExportOptions { }

    public class RequestContext { }

    public class ConnectionInfo
    {
        public string ServerName { get; set; }
        public string DatabaseName { get; set; }
        public string UserID { get; set; }
        public string Password { get; set; }
    }

    public enum PaperSize { DefaultPaperSize = 0, PaperLetter = 1, PaperA4 = 9 }

    // Same order as ReportDefModel.CrAlignmentEnum: the two convert by value.
    public enum Alignment { DefaultAlign, LeftAlign, HorizontalCenterAlign, RightAlign, Justified, Decimal }

    public enum AreaSectionKind { ReportHeader, PageHeader, GroupHeader, Detail, GroupFooter, ReportFooter, PageFooter }

    // Theme files give these as numbers; 0 means no line.
    public enum LineStyle { NoLine, SingleLine, DoubleLine, DashLine, DotLine }

    // Same order as ReportDefModel.CrReportObjectKindEnum: the two convert by value.
    public enum ReportObjectKind { FieldObject, TextObject, LineObject, BoxObject, SubreportObject, ChartObject }

    /// <summary>Base of the stand-in's collections: read by index, enumerated over a snapshot.</summary>
    public abstract class CrystalList<T> : IEnumerable<T>
    {
        internal readonly List<T> items = new List<T>();

        public int Count => items.Count;

        public T this[int index] => items[index];

        public IEnumerator<T> GetEnumerator() => items.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace CrystalDecisions.ReportSource
{
    public interface ICachedReport
    {
        bool IsCacheable { get; set; }
        bool ShareDBLogonInfo { get; set; }
        TimeSpan CacheTimeOut { get; set; }
        ReportDocument CreateReport();
        string GetCustomizedCacheKey(CrystalDecisions.Shared.RequestContext request);
    }

    public static class CachedReportConstants
    {
        public static readonly TimeSpan DEFAULT_TIMEOUT = TimeSpan.FromHours(6);
    }
}
