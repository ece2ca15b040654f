/*
 * Wraps a dot-separated numeric index so that lists of them sort by their numeric parts rather
 * than by text.
 */
using System;
using System.Collections.Generic;

public class SortableIndex : IComparable
{
    public string Index { get; private set; }

    /// <summary>
    /// An index that does not parse as dot-separated integers, such as "1.a" or an empty string, is
    /// replaced by "0".
    /// </summary>
    public SortableIndex(string index)
    {
        Index = index;

        try
        {
            SplitToList<int>(Index);
        }
        catch (Exception)
        {
            Index = "0";
        }
    }

    /// <summary>
    /// Converts each part to T. A part that fails conversion throws, and the constructor relies on
    /// that to validate the index.
    /// </summary>
    List<T> SplitToList<T>(string s, string separator = ".")
    {
        string[] separators = new string[] { separator };
        string[] parts = s.Split(separators, StringSplitOptions.None);
        List<T> list = new List<T>();
        foreach (var v in parts)
        {
            list.Add((T)Convert.ChangeType(v, typeof(T)));
        }
        return list;
    }

    //return 1 when A greater than B
    //return 0 when A == B
    //return -1 when B greater than A
    public int CompareVersionNumbers(string versionA, string versionB)
    {
        // The shorter list is padded with zeros, so "1.2" equals "1.2.0". Parts compare as
        // numbers, so "1.10" is greater than "1.9".
        List<int> a = SplitToList<int>(versionA);
        List<int> b = SplitToList<int>(versionB);

        while (a.Count < b.Count)
        {
            a.Add(0);
        }

        while (b.Count < a.Count)
        {
            b.Add(0);
        }

        for (int i = 0; i < a.Count; i++)
        {
            if (a[i] > b[i])
            {
                return 1;
            }
            else if (b[i] > a[i])
            {
                return -1;
            }
        }

        return 0;
    }

    public int CompareTo(object obj)
    {
        if (obj is SortableIndex)
        {
            return CompareVersionNumbers(Index, ((SortableIndex)obj).Index);
        }
        return 0; //If obj wrong type we can just return 0, meaning same object
    }
}
