// Stand-in for Windows UI Automation (the COM interop assembly Interop.UIAutomationClient) off
// Windows, with only the members that DesktopPlayers calls. It reads the stand-in desktop: a folder
// (env DESKTOP_STUB, else desktop-stub under the temp folder) with one file a window, named by its
// handle number: the owning pid, the title, then one line an element with control type, name,
// automation id, range value and range maximum, tab-separated. Every Current read reads the file
// again; an element whose window or line is gone throws.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Interop.UIAutomationClient
{
    public enum TreeScope { TreeScope_Element = 1, TreeScope_Descendants = 4 }

    public interface IUIAutomationCondition { }

    public interface IUIAutomationCacheRequest
    {
        TreeScope TreeScope { get; set; }
        void AddProperty(int propertyId);
    }

    public interface IUIAutomationElementArray
    {
        int Length { get; }
        IUIAutomationElement GetElement(int index);
    }

    public interface IUIAutomationElement
    {
        string CurrentName { get; }
        int CurrentControlType { get; }
        object GetCurrentPropertyValue(int propertyId);
        IUIAutomationElement FindFirst(TreeScope scope, IUIAutomationCondition condition);
        IUIAutomationElementArray FindAll(TreeScope scope, IUIAutomationCondition condition);
        IUIAutomationElementArray FindAllBuildCache(TreeScope scope, IUIAutomationCondition condition, IUIAutomationCacheRequest request);
        string CachedName { get; }
        int CachedControlType { get; }
        string CachedAutomationId { get; }
    }

    public interface IUIAutomation
    {
        IUIAutomationCondition CreatePropertyCondition(int propertyId, object value);
        IUIAutomationCondition CreateAndCondition(IUIAutomationCondition first, IUIAutomationCondition second);
        IUIAutomationCondition CreateTrueCondition();
        IUIAutomationCacheRequest CreateCacheRequest();
        IUIAutomationElement ElementFromHandle(IntPtr handle);
    }

    public interface IUIAutomation2 : IUIAutomation
    {
        uint ConnectionTimeout { get; set; }
        uint TransactionTimeout { get; set; }
    }

    public class CUIAutomationClass : IUIAutomation
    {
        public IUIAutomationCondition CreatePropertyCondition(int propertyId, object value)
        {
            return new Condition(fields => Equals(Element.Property(fields, propertyId), value));
        }

        public IUIAutomationCondition CreateAndCondition(IUIAutomationCondition first, IUIAutomationCondition second)
        {
            return new Condition(fields => ((Condition)first).Matches(fields) && ((Condition)second).Matches(fields));
        }

        public IUIAutomationCondition CreateTrueCondition() { return new Condition(fields => true); }

        public IUIAutomationCacheRequest CreateCacheRequest() { return new CacheRequest(); }

        public IUIAutomationElement ElementFromHandle(IntPtr handle)
        {
            var folder = Environment.GetEnvironmentVariable("DESKTOP_STUB") ?? Path.Combine(Path.GetTempPath(), "desktop-stub");
            var file = Path.Combine(folder, handle.ToInt64().ToString(CultureInfo.InvariantCulture));
            if (!File.Exists(file)) throw new ArgumentException("No window " + handle);
            return new Element(file, 1, null);
        }
    }

    public class CUIAutomation8Class : CUIAutomationClass, IUIAutomation2
    {
        /// <summary>
        /// These timeouts are only stored and never read here. In UI Automation they limit how long
        /// a call may wait on an unresponsive provider.
        /// </summary>
        public uint ConnectionTimeout { get; set; }
        public uint TransactionTimeout { get; set; }
    }

    internal class Condition : IUIAutomationCondition
    {
        public readonly Func<string[], bool> Matches;
        public Condition(Func<string[], bool> matches) { Matches = matches; }
    }

    internal class CacheRequest : IUIAutomationCacheRequest
    {
        public readonly List<int> Properties = new List<int>();
        public TreeScope TreeScope { get; set; }
        public void AddProperty(int propertyId) { Properties.Add(propertyId); }
    }

    internal class ElementArray : IUIAutomationElementArray
    {
        private readonly List<Element> items;
        public ElementArray(List<Element> items) { this.items = items; }
        public int Length { get { return items.Count; } }
        public IUIAutomationElement GetElement(int index) { return items[index]; }
    }

    /// <summary>
    /// Line 1 of a window file (its title) is the window itself; the lines after it are its
    /// descendants, which have none of their own.
    /// </summary>
    internal class Element : IUIAutomationElement
    {
        private readonly string file;
        private readonly int line;
        private readonly Dictionary<int, object> cached;

        public Element(string file, int line, Dictionary<int, object> cached) { this.file = file; this.line = line; this.cached = cached; }

        public static object Property(string[] fields, int propertyId)
        {
            switch (propertyId)
            {
                case 30003: return int.Parse(fields[0], CultureInfo.InvariantCulture);
                case 30005: return fields[1];
                case 30011: return fields[2];
                case 30047: return double.Parse(fields[3], CultureInfo.InvariantCulture);
                case 30050: return double.Parse(fields[4], CultureInfo.InvariantCulture);
                default: throw new NotSupportedException("Property " + propertyId);
            }
        }

        private static string[] Fields(string text) { return (text + "\t\t\t\t").Split('\t'); }

        private string[] Lines()
        {
            var lines = File.ReadAllLines(file);
            // A line that is gone throws InvalidOperationException here, and a deleted window file
            // throws an IO exception from File.ReadAllLines. UI Automation reports an element that
            // is no longer available as a COM exception instead.
            if (line >= lines.Length) throw new InvalidOperationException("Element not available");
            return lines;
        }

        public string CurrentName { get { return (string)GetCurrentPropertyValue(30005); } }
        public int CurrentControlType { get { return (int)GetCurrentPropertyValue(30003); } }
        public object GetCurrentPropertyValue(int propertyId) { return Property(Fields(Lines()[line]), propertyId); }

        /// <summary>
        /// The scope argument is ignored here, unlike UI Automation, which honours it. From a
        /// window element, the lines after the title are searched whatever the scope. From any
        /// other element nothing is found, because the loop in Find then starts past the end.
        /// </summary>
        public IUIAutomationElement FindFirst(TreeScope scope, IUIAutomationCondition condition)
        {
            return Find(condition, null).FirstOrDefault();
        }

        public IUIAutomationElementArray FindAll(TreeScope scope, IUIAutomationCondition condition)
        {
            return new ElementArray(Find(condition, null));
        }

        public IUIAutomationElementArray FindAllBuildCache(TreeScope scope, IUIAutomationCondition condition, IUIAutomationCacheRequest request)
        {
            return new ElementArray(Find(condition, ((CacheRequest)request).Properties));
        }

        private List<Element> Find(IUIAutomationCondition condition, List<int> cache)
        {
            var lines = Lines();
            var found = new List<Element>();
            for (int i = line == 1 ? 2 : lines.Length; i < lines.Length; i++)
            {
                var fields = Fields(lines[i]);
                if (((Condition)condition).Matches(fields))
                    found.Add(new Element(file, i, cache == null ? null : cache.ToDictionary(id => id, id => Property(fields, id))));
            }
            return found;
        }

        public string CachedName { get { return (string)cached[30005]; } }
        public int CachedControlType { get { return (int)cached[30003]; } }
        public string CachedAutomationId { get { return (string)cached[30011]; } }
    }
}
