/*
 * Reads and updates key=value lines under [section] headers in a text INI file. Get rescans the
 * whole file on every call without locking. Set reads all lines, edits them in memory through
 * SetList, and rewrites the file while holding _asyncLock, so Set and SetAnnotation on one
 * instance do not interleave. Keys and section names are compared exactly, with no trimming, so
 * the line "a = 1" has the key "a " and the value " 1".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Nito.AsyncEx;

namespace CyneVik;

public class IniInstance
{
    private readonly string _path;

    public Encoding ReadEncoding { get; set; } = Encoding.UTF8;

    public Encoding SaveEncoding { get; set; } = Encoding.UTF8;

    /// <summary>
    /// The lock belongs to the instance, so two IniInstance objects for the same path do not
    /// exclude each other.
    /// </summary>
    private AsyncLock _asyncLock = new();

    public IniInstance(string path)
    {
        _path = path;
    }

    public string GetIniPath()
    {
        return _path;
    }

    public string Get(string section, string key, string def)
    {
        try
        {
            if (!File.Exists(_path))
            {
                return def;
            }

            var lines = File.ReadAllLines(_path, ReadEncoding);
            for (int i = 0; i < lines.Length; i++)
            {
                var item = lines[i];
                // A header must begin with [ and end with ], with no surrounding spaces. The name
                // is the text between them, so "[Config]" gives "Config".
                if (item.StartsWith("[") && item.EndsWith("]"))
                {
                    var itemSection = item.Substring(1, item.Length - 2);
                    if (itemSection == section)
                    {
                        i++;
                        for (int j = i; j < lines.Length; j++)
                        {
                            var jItem = lines[j];
                            if (string.IsNullOrWhiteSpace(jItem))
                            {
                                continue;
                            }

                            if (jItem.StartsWith("[") && jItem.EndsWith("]"))
                            {
                                // Only the first matching section is searched: reaching the next
                                // header ends the lookup with def.
                                return def;
                            }

                            var equalIndex = jItem.IndexOf('=');
                            if (equalIndex < 0)
                            {
                                continue;
                            }

                            var itemKey = jItem.Substring(0, equalIndex);
                            if (itemKey == key)
                            {
                                // Everything after the first '=' is the value, so "url=a=b" yields
                                // "a=b".
                                return jItem.Substring(equalIndex + 1);
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any read or parse failure is rethrown with the section and key in the message and
            // the original exception as InnerException.
            throw new Exception($"获取{section}->{key},失败" + ex.Message, ex);
        }

        return def;
    }

    public bool Set(string section, string key, string value)
    {
        using (_asyncLock.Lock())
        {
            var lines = new List<string>();
            // A missing file reads as no lines, so the first Set creates the file holding one
            // section and one entry.
            using (var sr = File.Exists(_path) ? new StreamReader(_path, ReadEncoding) : StreamReader.Null)
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    lines.Add(line);
                }

                SetList(lines, section, key, value);
            }

            File.WriteAllLines(_path, lines, SaveEncoding);
            return true;
        }
    }

    /// <summary>
    /// Edits the list in place. It replaces the first matching key line in the first matching
    /// section. If the section exists without the key, it inserts the entry right after the header.
    /// If no header matches, it appends a new section with the entry and returns false; Set ignores
    /// this result.
    /// </summary>
    private bool SetList(List<string> lines, string section, string key, string value)
    {
        bool isSet = false;
        for (int i = 0; i < lines.Count; i++)
        {
            if (isSet)
            {
                break;
            }

            var line = lines[i];
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                var currentSection = line.Substring(1, line.Length - 2);
                if (currentSection == section)
                {
                    //当前包含在key表明下
                    for (int j = i + 1; j < lines.Count; j++)
                    {
                        var itemLine = lines[j];
                        // Lines starting with # are skipped, so a commented-out key is left alone
                        // and a new entry is inserted instead.
                        if (itemLine.StartsWith("#") || string.IsNullOrWhiteSpace(itemLine))
                        {
                            continue;
                        }

                        if (itemLine.StartsWith("[") && itemLine.EndsWith("]"))
                        {
                            break;
                        }

                        var equalIndex = itemLine.IndexOf('=');
                        if (equalIndex > -1)
                        {
                            var currentKey = itemLine.Substring(0, equalIndex);
                            if (currentKey == key)
                            {
                                lines[j] = key + "=" + value;
                                isSet = true;
                                break;
                            }
                        }
                    }

                    if (!isSet)
                    {
                        // New keys go first in their section: Set("Config","b","2") on "[Config]",
                        // "a=1" gives "[Config]", "b=2", "a=1".
                        lines.Insert(i + 1, key + "=" + value);
                        isSet = true;
                    }
                }
            }
        }

        if (!isSet)
        {
            lines.Add("[" + section + "]");
            lines.Add(key + "=" + value);
        }

        return isSet;
    }

    /// <summary>
    /// Writes the bare key, prefixed with # when isAnnotation is true, for flag-style lines that
    /// have no '='. It returns false only when the file does not exist; otherwise it rewrites the
    /// file and returns true.
    /// </summary>
    public bool SetAnnotation(string section, string key, bool isAnnotation)
    {
        using var _ = _asyncLock.Lock();
        if (!File.Exists(_path))
        {
            return false;
        }

        var annotation = (isAnnotation ? "#" : "") + key;
        bool isSet = false;
        var lines = File.ReadAllLines(_path, ReadEncoding).ToList();
        for (int i = 0; i < lines.Count; i++)
        {
            if (isSet)
            {
                break;
            }

            var line = lines[i];
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                var currentSection = line.Substring(1, line.Length - 2);
                if (currentSection == section)
                {
                    //当前包含在key表明下
                    for (int j = i + 1; j < lines.Count; j++)
                    {
                        // Spaces are removed before comparing, so "# flag" matches the key "flag"
                        // and is rewritten without spaces. This scan does not stop at the next
                        // section header.
                        var itemLine = lines[j].Replace(" ", "");
                        if (string.IsNullOrWhiteSpace(itemLine))
                        {
                            continue;
                        }

                        if (itemLine == key
                            || itemLine == ("#" + key)
                           )
                        {
                            lines[j] = annotation;
                            isSet = true;
                            break;
                        }
                    }

                    if (!isSet)
                    {
                        // When no line matched, the toggled key is inserted directly under the
                        // section header.
                        lines.Insert(i + 1, annotation);
                        isSet = true;
                    }
                }
            }
        }

        if (isSet)
        {
            File.WriteAllLines(_path, lines, SaveEncoding);
        }
        else
        {
            lines.Add("[" + section + "]");
            lines.Add(annotation);
            File.WriteAllLines(_path, lines, SaveEncoding);
            isSet = true;
        }

        return isSet;
    }
}
