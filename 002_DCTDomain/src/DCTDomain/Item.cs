using System;
using System.Collections.Generic;

namespace DCTDomain
{
	/// <summary>
	/// Parameter or monitor item of the tree. Its children are ItemAttributes; the value lives in
	/// the "Var" attribute, whose "Type" value gives the IEC type.
	/// </summary>
	[Serializable]
	public class Item : Element
	{
		#region properties
		private string m_defaultIndex = string.Empty;

		/// <summary>
		/// Fixed index text kept for the item; never null.
		/// </summary>
		public string DefaultIndex
		{
			get { return m_defaultIndex; }
			set { m_defaultIndex = value ?? string.Empty; }
		}

		/// <summary>
		/// Parameter ID from the "ID" attribute, else the "MenuID" attribute; 0 when it has none.
		/// </summary>
		public int ItemID
		{
			get
			{
				int id = 0;
				ItemAttribute attribute = FindAttribute("ID") ?? FindAttribute("MenuID");
				if (attribute != null && attribute.Value != null)
					int.TryParse(attribute.Value.ToString(), out id);
				return id;
			}
		}

		/// <summary>
		/// The index shown to the user: DefaultIndex, else the position in the tree, e.g. "2.1.3".
		/// </summary>
		public string ItemIndex
		{
			get
			{
				if (m_defaultIndex != string.Empty)
					return m_defaultIndex;
				string index = string.Empty;
				GetUIIndex(ref index);
				return index;
			}
		}

		/// <summary>
		/// IEC type of the value; derived, since the file format does not restore it.
		/// </summary>
		public int Type
		{
			get
			{
				int type = 0;
				GetValueIECType(ref type);
				return type;
			}
		}
		#endregion

		#region constructors
		public Item(Drive drive, int module, int table, int row) : base(drive, module, table, row)
		{
		}
		#endregion

		#region public methods
		public bool GetValueIECType(ref int iecType)
		{
			ItemAttribute var = FindAttribute("Var");
			int type = var != null ? var.Type : 0;
			if (type == 0)
			{
				ItemAttribute typeAttribute = FindAttribute("Type");
				if (typeAttribute == null || typeAttribute.Value == null || !int.TryParse(typeAttribute.Value.ToString(), out type))
					return false;
			}
			iecType = type;
			return type != 0;
		}

		public bool GetValue(ref object value)
		{
			ItemAttribute var = FindAttribute("Var");
			if (var == null || var.Value == null)
				return false;
			value = var.Value;
			return true;
		}

		/// <summary>
		/// Stores the value in the "Var" attribute and in the attributes bound to the same var row.
		/// </summary>
		public void SetValue(object value)
		{
			ItemAttribute var = FindAttribute("Var");
			if (var == null)
			{
				var = new ItemAttribute(m_drive, Module, Table, Row, "Var");
				AddElement(var);
			}
			var.Value = value;
			ReplaceVarValues(var.Module, var.Table, var.Row, value);
		}

		/// <summary>
		/// The attributes other than "Var" that hold live values of the var (80) or status (79)
		/// table, such as limits and locks.
		/// </summary>
		public List<ItemAttribute> GetItemVars()
		{
			List<ItemAttribute> vars = new List<ItemAttribute>();
			foreach (Element element in Children)
			{
				ItemAttribute attribute = element as ItemAttribute;
				if (attribute != null && attribute.Name != "Var" && (attribute.Table == 80 || attribute.Table == 79))
					vars.Add(attribute);
			}
			return vars;
		}

		public override bool AddElement(Element element)
		{
			if (!(element is ItemAttribute))
				return false;

			lock (m_children)
			{
				element.Parent = this;
				if (element.Drive == null)
					element.Drive = m_drive;
				m_children.Add(element);
			}
			return true;
		}

		public override void Traverse(ITreeFillListener listener)
		{
			listener.AddItem(Parent as ItemGroup, this);
		}

		/// <summary>
		/// 1-based position among the parent's groups and items; hidden siblings count too.
		/// </summary>
		public override int GetIndexInParent()
		{
			if (Parent == null)
				return 0;

			return Parent.Children.FindAll(delegate(Element e) { return e is ItemGroup || e is Item; }).IndexOf(this) + 1;
		}
		#endregion

		#region private methods
		private ItemAttribute FindAttribute(string name)
		{
			foreach (Element element in Children)
			{
				if (((ItemAttribute)element).Name == name)
					return (ItemAttribute)element;
			}
			return null;
		}
		#endregion
	}
}
