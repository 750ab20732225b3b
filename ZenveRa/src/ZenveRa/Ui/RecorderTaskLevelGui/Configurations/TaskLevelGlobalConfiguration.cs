/*
 * Keeps process-wide static state for task-level business attributes: the configured application
 * names, a pending BusinessAttributesEvent from the processor, and a map from OS process name to
 * recorded TaskLevelData. updateFromProcessor and updateForceFromProcessor turn the pending event
 * into that map through TransformDataUtils and then replace the pending event with an empty one.
 * ConvertXpath hands the non-deleted xpaths to TaskMining.changeXpath. It can also send every
 * entry, deleted ones included, as an "update" event through BusinessConfigSender, and afterwards
 * it drops the deleted entries. Deletion is soft: MarkDeletedItems flags and timestamps entries,
 * and updateElements keeps flagged entries until ConvertXpath prunes them.
 */
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Tools;
using ZenveRa.NamedPipes;
using ZenveRa.Publishers;
using ZenveRa.Ui.RecorderTaskLevelGui.Services;
using ZenveRa.Ui.RecorderTaskLevelGui.ViewModels;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZenveRa.Ui.RecorderTaskLevelGui.Configurations
{
    /// <summary>
    /// One attribute of a monitored element; ConvertToBusinessAttributesEvent always sets enabled
    /// to true and value to the element's xpath.
    /// </summary>
    [Serializable]
    public class attributeData
    {
        public bool enabled { get; set; }
        public string? value { get; set; }
    }

    /// <summary>
    /// Serialized with JsonConvert, so the lower-case property names as written become the JSON
    /// keys; the constructor leaves businessElements empty rather than null.
    /// </summary>
    [Serializable]
    public class BusinessAttributesEvent
    {
        public string action { get; set; }
        public Dictionary<string, MonitoredElement> businessElements { get; set; }

        public BusinessAttributesEvent()
        {
            businessElements = new Dictionary<string, MonitoredElement>();
        }
    }

    /// <summary>
    /// One element of an event, keyed by its uuid in businessElements; attributes holds a single
    /// entry keyed by the BusinessId.
    /// </summary>
    [Serializable]
    public class MonitoredElement
    {
        public Dictionary<string, attributeData> attributes { get; set; }
        public string url { get; set; }
        public string user { get; set; }
        public string innerText { get; set; }
        public string timestamp { get; set; }
        public bool deleted { get; set; }
        public string applicationUuid { get; set; }
        public string osProcessName { get; set; }

    }

    public class TaskLevelGlobalConfiguration
    {
        /// <summary>
        /// TaskLevelService matches these names against the foreground process name as
        /// case-insensitive substrings.
        /// </summary>
        public static List<string> taskLevelApp = new List<string>();
        /// <summary>
        /// The pending event; it is swapped for a fresh empty event once consumed.
        /// </summary>
        public static BusinessAttributesEvent businessAttributesEvent = new BusinessAttributesEvent();
        /// <summary>
        /// Only set once data is non-empty, so Init keeps retrying on later calls until data
        /// arrives.
        /// </summary>
        private static bool init = false;
        /// <summary>
        /// Keyed by OS process name; several methods assign a new dictionary to this field, so a
        /// reference taken earlier can point to an outdated map.
        /// </summary>
        public static ConcurrentDictionary<string, List<TaskLevelData>> data = new();
        /// <summary>
        /// Polled and cleared by the tracking loop in TaskLevelService.
        /// </summary>
        public static bool shouldRefresh = false;

        public static void SetGlobalTaskLevelApp(List<string> taskLevelApp)
        {
            TaskLevelGlobalConfiguration.taskLevelApp = taskLevelApp;
            // Loads only while data is empty; if the pending event is also empty, data stays empty
            // and changeXpath receives an empty map.
            if (data != null && data.Count == 0)
            {
                updateFromProcessor();
                TaskMining.changeXpath(ConvertToXPathMap(data));
            }
        }

        public static void updateFromProcessor()
        {
            // Replaces data only when the pending event has elements, so an empty event never
            // wipes existing data.
            if (businessAttributesEvent != null && businessAttributesEvent.businessElements != null && businessAttributesEvent.businessElements.Count > 0)
            {
                data = TransformDataUtils.TransformData(businessAttributesEvent);
                businessAttributesEvent = new BusinessAttributesEvent();
            }
        }

        public static void updateForceFromProcessor()
        {
            // Unlike updateFromProcessor, this replaces data with whatever TransformData returns
            // even when the pending event has no elements.
            data = TransformDataUtils.TransformData(businessAttributesEvent);
            businessAttributesEvent = new BusinessAttributesEvent();
        }

        public static void AddElement(string osProcessName, TaskLevelData taskLevelData)
        {
            AddTaskLevelData(osProcessName, taskLevelData);
        }

        public static void Init()
        {
            if (init)
            {
                return;
            }

            // Sends the xpaths only once data exists; if data is empty, init stays false.
            if (data != null && data.Count > 0)
            {
                TaskMining.changeXpath(ConvertToXPathMap(data));
                init = true;
            }
        }

        public static void ConvertXpath(bool send)
        {
            // changeXpath gets only non-deleted entries, but the event built next still carries
            // the deleted ones with deleted=true, so the receiver learns of removals.
            TaskMining.changeXpath(ConvertToXPathMap(data));

            // This local shadows the static pending event, which is left untouched.
            var businessAttributesEvent = ConvertToBusinessAttributesEvent(data, "update");

            if (BusinessConfigSender.singleton != null & send)
            {
                BusinessConfigSender.singleton!.Send(JsonConvert.SerializeObject(businessAttributesEvent));
            }

            // Deleted entries are pruned whether or not send was true, so with send false they are
            // never reported.
            data = new ConcurrentDictionary<string, List<TaskLevelData>>(
            data.ToDictionary(
                    pair => pair.Key,
                    pair => pair.Value.Where(x => !x.deleted).ToList()
                )
            );
        }

        /// <summary>
        /// Entries with a blank BusinessId are skipped; elements are keyed by uuid, so a uuid
        /// repeated across applications keeps only the last one written.
        /// </summary>
        public static BusinessAttributesEvent ConvertToBusinessAttributesEvent(ConcurrentDictionary<string, List<TaskLevelData>> data, string action)
        {
            var businessElements = new Dictionary<string, MonitoredElement>();

            foreach (var app in data)
            {
                var osProcessName = app.Key;
                foreach (var taskLevelData in app.Value)
                {
                    if (string.IsNullOrWhiteSpace(taskLevelData.BusinessId)) continue;
                    var uuid = taskLevelData.uuid;

                    var attribute = new attributeData
                    {
                        enabled = true,
                        value = taskLevelData.xpath
                    };

                    var element = new MonitoredElement
                    {
                        attributes = new Dictionary<string, attributeData>
                            {
                                { taskLevelData.BusinessId, attribute }
                            },
                        url = "",
                        user = taskLevelData.username,
                        innerText = taskLevelData.BusinessId,
                        timestamp = ConvertDataString(taskLevelData.timestamp),
                        deleted = taskLevelData.deleted,
                        applicationUuid = "",
                        osProcessName = osProcessName
                    };

                    businessElements[uuid] = element;
                }
            }

            return new BusinessAttributesEvent
            {
                action = action,
                businessElements = businessElements
            };
        }

        /// <summary>
        /// Re-orders a day, month-name, year, time string into a year-month-day "T" time string
        /// with milliseconds and no offset.
        /// </summary>
        private static string ConvertDataString(string timestamp)
        {
            DateTime dateTime = DateTime.ParseExact(timestamp, "dd MMM yyyy, HH:mm:ss.fff", CultureInfo.InvariantCulture);

            return dateTime.ToString("yyyy-MM-ddTHH:mm:ss.fff");
        }

        /// <summary>
        /// Builds per-process lists of (xpath, BusinessId) for live entries; unlike the event
        /// conversion, it keeps entries with a blank BusinessId.
        /// </summary>
        private static Dictionary<string, List<(string XPathValue, string BusinessId)>> ConvertToXPathMap(ConcurrentDictionary<string, List<TaskLevelData>> data)
        {
            return data.ToDictionary(
                kvp => kvp.Key,
                kvp => kvp.Value
                    .Where(t => !t.deleted)
                    .Select(t => (XPathValue: t.xpath, BusinessId: t.BusinessId))
                    .ToList()
            );
        }

        /// <summary>
        /// Creates the list on first use for a key; no check for duplicate items is made.
        /// </summary>
        private static void AddTaskLevelData(string key, TaskLevelData item)
        {
            if (!data.TryGetValue(key, out var list))
            {
                list = new List<TaskLevelData>();
                data[key] = list;
            }

            list.Add(item);
        }

        public static void updateElements(String osProcessName, List<TaskLevelData> taskLevelDatas)
        {
            // A process name not already in data is ignored, so this never adds a new application.
            if (data.TryGetValue(osProcessName, out var existingList))
            {
                var elementsToRemove = data[osProcessName].Where(x => x.deleted).ToList();

                // Deleted entries are carried over so ConvertXpath can still report them; the
                // caller's list is extended in place and stored as the new list.
                taskLevelDatas.AddRange(elementsToRemove);
                data[osProcessName] = taskLevelDatas;
            }
        }

        public static void updateDeletedElements(String osProcessName, List<TaskLevelData> taskLevelDatas)
        {
            if (data.TryGetValue(osProcessName, out var existingList))
            {
                // Does nothing for a process name not already in data.
                MarkDeletedItems(data[osProcessName], taskLevelDatas);
            }
        }

        /// <summary>
        /// Compares by BusinessId: every old item whose id is absent from newList is flagged
        /// deleted, and one already flagged gets its timestamp refreshed again. Items only in
        /// newList are not added.
        /// </summary>
        public static void MarkDeletedItems(List<TaskLevelData> oldList, List<TaskLevelData> newList)
        {
            HashSet<string> newBusinessIds = new HashSet<string>(newList.Select(x => x.BusinessId));

            foreach (var oldItem in oldList)
            {
                if (!newBusinessIds.Contains(oldItem.BusinessId))
                {
                    oldItem.deleted = true;
                    // Local time in the format that ConvertDataString parses later.
                    oldItem.timestamp = DateTime.Now.ToString("dd MMM yyyy, HH:mm:ss.fff", CultureInfo.InvariantCulture);
                }
            }
        }
    }
}
