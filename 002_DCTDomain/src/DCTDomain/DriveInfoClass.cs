/*
 * Holds a tree of named drive information entries and tracks whether each entry has received its
 * value. DriveInfoManager owns a root DriveInfoGroup created by Init. Groups nest further groups
 * and DriveInfoItem leaves, and each child points back to its parent. DriveInfos flattens the tree
 * depth first, and both the ready check and the ID lookup walk that flat list, so Init must run
 * before either of them or before DriveInfos is read. An item becomes ready when its Value or
 * FailedToRead is set, which raises PropertyChanged, and Save writes the whole tree as
 * tab-indented text.
 */
using System;
using System.IO;

using System.Collections.Generic;
using System.Text;
using CommUtils;
using System.Windows.Forms;
using System.ComponentModel;

namespace DCTDomain
{
    public class DriveInfoManager
    {
        private DriveInfoGroup m_rootDriveInfoGroup;

        public DriveInfoManager()
        {
        }

        /// <summary>
        /// True when every item has received a value or a read failure, and an empty tree counts as
        /// ready. The flat list is rebuilt on each call.
        /// </summary>
        private bool IsDriveInfoReady()
        {
            foreach(DriveInfoItem item in DriveInfos)
            {
                if(!item.IsReady)
                {
                    return false;
                }
            }
            return true;
        }

        public void Init(string name)
        {
            m_rootDriveInfoGroup = new DriveInfoGroup(name);
        }

        /// <summary>
        /// Returns the first item, in depth-first order, whose MTR ID matches. It throws when none
        /// does, so callers never get null back.
        /// </summary>
        public DriveInfoItem GetDriveInfo(int id)
        {
            foreach (DriveInfoItem item in DriveInfos)
            {
                if (item.MTR.ID == id)
                {
                    return item;
                }
            }
            throw new Exception("DriveInfo, id " + id + " not found.");
        }

        /// <summary>
        /// A new list is built on each read, so adding to or removing from it does not change the
        /// tree.
        /// </summary>
        public List<DriveInfoItem> DriveInfos
        {
            get
            {
                return m_rootDriveInfoGroup.GetAllInfos();
            }
        }

        /// <summary>
        /// With no root group, because Init was not called, the file is still created or truncated
        /// and left empty.
        /// </summary>
        public void Save(string filePath)
        {
            StringBuilder sb = new StringBuilder();

            if (m_rootDriveInfoGroup != null)
            {
                WriteFile(ref sb, m_rootDriveInfoGroup, 0);
            }

            // The using block closes the file even when Write or Flush throws.
            using (TextWriter tw = new StreamWriter(filePath, false, Encoding.UTF8))
            {
                tw.Write(sb.ToString());

                tw.Flush();
                tw.Close();
            }
        }

        /// <summary>
        /// Writes the group name, then its items indented to the same depth, then nested groups one
        /// tab deeper, with a blank line after each group. Example: root R holding item A=1 and
        /// then subgroup G with B=2 gives "R", "A: 1", "\tG", "\tB: 2", and two blank lines.
        /// </summary>
        private void WriteFile(ref StringBuilder sb, DriveInfoGroup group, int level)
        {
            AddTabs(ref sb, level);

            sb.AppendLine(group.Name);
            foreach (DriveInfoElement element in group.Children)
            {
                if (element is DriveInfoGroup)
                {
                    // The pre-increment passes the deeper level, and the decrement restores it so
                    // that later siblings stay at this group's depth.
                    WriteFile(ref sb, (DriveInfoGroup)element, ++level);
                    level--;
                }
                else
                {
                    AddTabs(ref sb, level);
                    sb.AppendLine(element.Name + ": " + element.Value);
                }
            }

            sb.AppendLine();
        }

        private void AddTabs(ref StringBuilder sb, int level)
        {
            for (int i = 0; i < level; i++)
            {
                sb.Append("\t");
            }
        }

        public DriveInfoGroup RootDriveInfoGroup
        {
            get
            {
                return m_rootDriveInfoGroup;
            }
        }

        public bool IsReady
        {
            get
            {
                return IsDriveInfoReady();
            }
        }
    }

    public abstract class DriveInfoElement : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private string m_name;

        protected List<DriveInfoElement> m_children;

        private DriveInfoElement m_parent;

        protected void NotifyPropertyChanged(string name)
        {
            if(PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        public DriveInfoElement(string name)
        {
            m_name = name;
            m_children = new List<DriveInfoElement>();
            m_parent = null;
        }

        public string Name
        {
            get
            {
                return m_name;
            }
        }

        /// <summary>
        /// Groups keep this default, which returns an empty string and ignores assignments.
        /// </summary>
        public virtual string Value
        {
            get
            {
                return string.Empty;
            }
            set { }
        }

        public DriveInfoElement Parent
        {
            get
            {
                return m_parent;
            }
            set
            {
                m_parent = value;
            }
        }

        public List<DriveInfoElement> Children
        {
            get
            {
                return m_children;
            }
        }
    }

    public class DriveInfoGroup : DriveInfoElement
    {
        public DriveInfoGroup(string name)
            : base(name)
        {
        }

        public void AddElement(DriveInfoElement element)
        {
            //Only groups and items are allowed to be added to a DriveInfoGroup.
            if (element is DriveInfoGroup || element is DriveInfoItem)
            {
                // The parent link is overwritten without removing the element from an earlier
                // group, and the same element can be added twice. Elements of any other type are
                // dropped silently.
                element.Parent = this;
                m_children.Add(element);
            }
        }

        public List<DriveInfoItem> GetAllInfos()
        {
            List<DriveInfoItem> infos = new List<DriveInfoItem>();
            AddInfosToList(this, ref infos);

            return infos;
        }

        /// <summary>
        /// Appends items depth first in child order and descends into each group as it is met. Any
        /// child that is not an item is cast to a group, which relies on AddElement admitting only
        /// these two kinds.
        /// </summary>
        public void AddInfosToList(DriveInfoGroup group, ref List<DriveInfoItem> infos)
        {
            foreach (DriveInfoElement child in group.Children)
            {
                if (child is DriveInfoItem)
                {
                    infos.Add((DriveInfoItem)child);
                }
                else //It's a group
                {
                    AddInfosToList((DriveInfoGroup)child, ref infos);
                }
            }
        }

        /// <summary>
        /// True as soon as any item in the subtree is not failed. An item with an empty Value
        /// counts as failed through FailedToRead.
        /// </summary>
        public bool ContainsVisibleElements()
        {
            foreach (DriveInfoElement element in Children)
            {
                if (element is DriveInfoItem)
                {
                    if (((DriveInfoItem)element).FailedToRead)
                    {
                        continue;
                    }
                    return true;
                }
                else if (element is DriveInfoGroup)
                {
                    if (((DriveInfoGroup)element).ContainsVisibleElements())
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }

    public class DriveInfoItem : DriveInfoElement
    {
        public enum DriveInfoItemType
        {
            Normal,
            SLOTD_Name,
            SLOTD_Serial,
            SLOTE_Name,
            SLOTE_Serial,
            PowerUnit_Serial
        }

        private DriveInfoItemType m_type;
        CommUtils.clsMtr m_mtr;
        bool m_update;
        bool m_ready;
        bool m_failedToRead;

        private string m_value = string.Empty;

        public DriveInfoItem(string name, string value, clsMtr mtr, bool update)
            : base(name)
        {
            m_value = value;
            m_mtr = mtr;
            m_update = update;

            // With a null mtr the is test is false and the item starts not ready. Only a clsID
            // with an ID of zero or less is ready at construction.
            if ((mtr is clsID) && (mtr.ID <= 0))
            {
                m_ready = true;
            }
        }

        public DriveInfoItem(string name, string value, clsMtr mtr, bool update, DriveInfoItemType type)
            : this(name, value, mtr, update)
        {
            m_type = type;

            // Any type other than Normal clears the readiness the chained constructor may have
            // set, so such items always wait for Value or FailedToRead.
            if (m_type != DriveInfoItemType.Normal)
            {
                m_ready = false;
            }
        }

        public override string Value
        {
            get
            {
                return m_value;
            }
            set
            {
                // Any assignment, even of the same value, marks the item ready and raises
                // PropertyChanged.
                m_ready = true;
                m_value = value;
                NotifyPropertyChanged("Value");
            }
        }

        public DriveInfoItemType Type
        {
            get
            {
                return m_type;
            }
        }

        public CommUtils.clsMtr MTR
        {
            get
            {
                return m_mtr;
            }
        }

        public bool Update
        {
            get
            {
                return m_update;
            }
        }

        public bool IsReady
        {
            get
            {
                return m_ready;
            }
        }

        public bool FailedToRead
        {
            get
            {
                // An empty Value reports failure whatever the flag holds, so clearing the flag
                // does not make an empty item visible.
                if(Value.Equals(string.Empty))
                {
                    return true;
                }
                return m_failedToRead;
            }
            // Assigning false also marks the item ready.
            set
            {
                m_ready = true; //If FailedToRead set true, there is no value coming. 
                m_failedToRead = value;
                NotifyPropertyChanged("FailedToRead");
            }
        }
    }
}
