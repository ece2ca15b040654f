using System;
using System.Data;

namespace DCTDomain
{
	/// <summary>
	/// Group node of the parameter tree: a menu table holding subgroups, items and its own
	/// attributes, in the order they were added.
	/// </summary>
	[Serializable]
	public class ItemGroup : Element
	{
		#region properties
		private string m_defaultName = string.Empty;
		// Only leaf groups are marked unloaded by their builders, so a new group counts as loaded.
		private bool m_groupLoadedFromDrive = true;
		private DataTable m_dataTable;

		/// <summary>
		/// Name shown when the drive gives the group no text; never null.
		/// </summary>
		public string DefaultName
		{
			get { return m_defaultName; }
			set { m_defaultName = value ?? string.Empty; }
		}

		public bool GroupLoadedFromDrive
		{
			get { return m_groupLoadedFromDrive; }
			set { m_groupLoadedFromDrive = value; }
		}

		/// <summary>
		/// The menu table the group was built from.
		/// </summary>
		public DataTable DataTable
		{
			get { return m_dataTable; }
			set { m_dataTable = value; }
		}
		#endregion

		#region constructors
		public ItemGroup(Drive drive, int module, int table, int row) : base(drive, module, table, row)
		{
		}
		#endregion

		#region public methods
		public override bool AddElement(Element element)
		{
			if (!(element is ItemGroup || element is Item || element is ItemAttribute) || element == this)
				return false;

			lock (m_children)
			{
				if (m_children.Contains(element))
					return false;

				element.Parent = this;
				if (element.Drive == null)
					element.Drive = m_drive;
				m_children.Add(element);
			}
			return true;
		}

		/// <summary>
		/// Reports this group before its subgroups and items, so a listener always knows the
		/// parent of what it is given.
		/// </summary>
		public override void Traverse(ITreeFillListener listener)
		{
			listener.AddItemGroup(Parent as ItemGroup, this);
			foreach (Element element in Children)
			{
				if (element is ItemGroup || element is Item)
					element.Traverse(listener);
			}
		}

		/// <summary>
		/// 1-based position among the parent's groups and items; 0 where numbering restarts.
		/// </summary>
		public override int GetIndexInParent()
		{
			if (Parent == null || IsFirstParent)
				return 0;

			return Parent.Children.FindAll(delegate(Element e) { return e is ItemGroup || e is Item; }).IndexOf(this) + 1;
		}
		#endregion
	}
}
