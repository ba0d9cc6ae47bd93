// Part of the explorer stand-in: computes each answer from the request and its own state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace CtExplorerStandIn
{
    public class Explorer
    {
        private HashSet<string> m_checkedOut = new HashSet<string>();
        private HashSet<string> m_hijacked = new HashSet<string>();
        private List<string> m_views = new List<string>();
        private Dictionary<string, List<string>> m_activities = new Dictionary<string, List<string>>();
        private Dictionary<string, string> m_currentActivity = new Dictionary<string, string>();

        /// <summary>
        /// Answers one methodCall with a methodResponse; an empty path or a failure is a fault.
        /// </summary>
        public string Answer(string request)
        {
            XElement call = XElement.Parse(request);
            string method = ((string)call.Element("methodName")).Replace("RequestHandler.", string.Empty);
            List<object> p = call.Element("params").Elements("param")
                                 .Select(param => FromValue(param.Element("value"))).ToList();
            string path = p.Count > 1 ? p[1] as string : null;

            XElement body;
            try
            {
                if (path == string.Empty)
                {
                    throw new ArgumentException(method + " was given an empty path");
                }
                body = new XElement("params", new XElement("param", ToValue(Handle(method, p, path))));
            }
            catch (Exception e)
            {
                var fault = new Dictionary<string, object> { { "faultCode", 1 }, { "faultString", e.Message } };
                body = new XElement("fault", ToValue(fault));
            }
            return new XElement("methodResponse", body).ToString(SaveOptions.DisableFormatting);
        }

        private object Handle(string method, List<object> p, string path)
        {
            string full = path == null ? null : Path.GetFullPath(path);
            string root = full == null ? null : Root(full);
            switch (method)
            {
                case "AddToSource":
                case "Move":
                case "Remove":
                case "Update":
                    return Each(p[1], null, false);
                case "Checkout":
                    return Each(p[1], m_checkedOut, true);
                case "Checkin":
                case "UndoCheckOut":
                    return Each(p[1], m_checkedOut, false);
                case "Hijack":
                    return Each(p[1], m_hijacked, true);
                case "UndoHijack":
                    return Each(p[1], m_hijacked, false);
                case "GetItemInfo":
                    return ItemInfo(full, root);
                case "GetViewInfo":
                    return ViewInfo(full, root);
                case "GetWebViewInfo":
                    return new Dictionary<string, object> { { "viewTag", Path.GetFileName(root) }, { "viewRoot", root } };
                case "SetCurrentActivity":
                    SetCurrentActivity(root, (string)p[2]);
                    return true;
                case "GetCurrentActivity":
                    return ActivityStruct(CurrentActivity(root));
                case "GetStreamActivities":
                    return ActivityStruct(Activities(root));
                case "BrowseStreamActivities":
                    return ActivityStruct(Activities(root).Skip(Activities(root).Count - 1));
                case "CreateView":
                case "JoinProject":
                    m_views.Add("view" + (m_views.Count + 1));
                    return new[] { m_views.Last() };
                case "GetLocalViews":
                    return m_views.ToArray();
                case "Search":
                    return Search(full, (bool)p[2], (bool)p[3], (bool)p[4], (bool)p[5]);
                case "ShutDownServer":
                    return true;
                default:
                    return full == null || Exists(full);
            }
        }

        /// <summary>
        /// One result per path, true when it exists; an existing path is added to or taken from
        /// the set, where one is given.
        /// </summary>
        private bool[] Each(object paths, HashSet<string> set, bool add)
        {
            var results = new List<bool>();
            foreach (string path in (object[])paths)
            {
                string full = Path.GetFullPath(path);
                bool exists = Exists(full);
                if (exists && set != null)
                {
                    if (add)
                    {
                        set.Add(full);
                    }
                    else
                    {
                        set.Remove(full);
                    }
                }
                results.Add(exists);
            }
            return results.ToArray();
        }

        private Dictionary<string, object> ItemInfo(string path, string root)
        {
            bool exists = Exists(path);
            bool checkedOut = m_checkedOut.Contains(path);
            return new Dictionary<string, object>
            {
                { "isValid", exists },
                { "isElement", exists },
                { "isFile", File.Exists(path) },
                { "viewTag", Path.GetFileName(root) },
                { "isUcmView", Activities(root).Count > 0 },
                { "isCheckedOut", checkedOut },
                { "isReserved", checkedOut },
                { "isHijacked", m_hijacked.Contains(path) },
                { "relativePname", path.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar) },
            };
        }

        private Dictionary<string, object> ViewInfo(string path, string root)
        {
            string current = CurrentActivity(root).FirstOrDefault();
            return new Dictionary<string, object>
            {
                { "bInView", Exists(path) },
                { "viewTag", Path.GetFileName(root) },
                { "viewRoot", root },
                { "bUcmView", Activities(root).Count > 0 },
                { "activitySelector", current ?? string.Empty },
                { "activityHeadline", current == null ? string.Empty : Headline(current) },
                { "bstrStreamName", string.Empty },
                { "bstrParentName", string.Empty },
                { "bstrProjectName", string.Empty },
                { "bIsAutomaticView", false },
            };
        }

        private void SetCurrentActivity(string root, string selector)
        {
            m_currentActivity[root] = selector;
            if (!Activities(root).Contains(selector))
            {
                Activities(root).Add(selector);
            }
        }

        private string[] CurrentActivity(string root)
        {
            string selector;
            return m_currentActivity.TryGetValue(root, out selector) ? new[] { selector } : new string[0];
        }

        private List<string> Activities(string root)
        {
            if (!m_activities.ContainsKey(root))
            {
                m_activities[root] = new List<string>();
            }
            return m_activities[root];
        }

        private static Dictionary<string, object> ActivityStruct(IEnumerable<string> selectors)
        {
            return selectors.ToDictionary(selector => selector, selector => (object)Headline(selector));
        }

        /// <summary>
        /// The activity's name: the selector less its "kind:" prefix and "@place" suffix.
        /// </summary>
        private static string Headline(string selector)
        {
            string name = selector.Substring(selector.IndexOf(':') + 1);
            return name.Split('@')[0];
        }

        private string[] Search(string folder, bool viewPrivate, bool hijacked, bool checkedOut, bool recurse)
        {
            return Directory.GetFiles(folder, "*", recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Select(Path.GetFullPath)
                .Where(file => (hijacked && m_hijacked.Contains(file))
                            || (checkedOut && m_checkedOut.Contains(file))
                            || (viewPrivate && !m_hijacked.Contains(file) && !m_checkedOut.Contains(file)))
                .ToArray();
        }

        /// <summary>
        /// A path's view root is the path itself when it is a folder, else its folder.
        /// </summary>
        private static string Root(string path)
        {
            return Directory.Exists(path) ? path : Path.GetDirectoryName(path);
        }

        private static bool Exists(string path)
        {
            return File.Exists(path) || Directory.Exists(path);
        }

        private static object FromValue(XElement value)
        {
            XElement typed = value.Elements().FirstOrDefault();
            if (typed == null)
            {
                return value.Value;
            }
            switch (typed.Name.LocalName)
            {
                case "i4":
                case "int":
                    return int.Parse(typed.Value);
                case "boolean":
                    return typed.Value == "1";
                case "array":
                    return typed.Element("data").Elements("value").Select(FromValue).ToArray();
                default:
                    return typed.Value;
            }
        }

        private static XElement ToValue(object value)
        {
            XElement typed;
            if (value is bool)
            {
                typed = new XElement("boolean", (bool)value ? 1 : 0);
            }
            else if (value is int)
            {
                typed = new XElement("i4", value);
            }
            else if (value is string)
            {
                typed = new XElement("string", value);
            }
            else if (value is IDictionary<string, object>)
            {
                typed = new XElement("struct", ((IDictionary<string, object>)value).Select(
                    member => new XElement("member", new XElement("name", member.Key), ToValue(member.Value))));
            }
            else
            {
                typed = new XElement("array", new XElement("data", ((IEnumerable)value).Cast<object>().Select(ToValue)));
            }
            return new XElement("value", typed);
        }
    }
}
