using System;

namespace DCTDomain
{
	/// <summary>
	/// Named attribute of a group or item (a table column); its children are the AttributeValues
	/// of the row it resolved to.
	/// </summary>
	[Serializable]
	public class ItemAttribute : Element
	{
		#region properties
		private string m_name;
		private object m_value;

		public string Name
		{
			get { return m_name; }
		}

		public object Value
		{
			get { return m_value; }
			set { m_value = value; }
		}

		/// <summary>
		/// IEC type of the var row the attribute is bound to, from its "Type" value; 0 if none.
		/// </summary>
		public int Type
		{
			get
			{
				int type = 0;
				foreach (Element element in Children)
				{
					if (((AttributeValue)element).Name == "Type" && ((AttributeValue)element).Value != null)
						int.TryParse(((AttributeValue)element).Value.ToString(), out type);
				}
				return type;
			}
		}
		#endregion

		#region constructors
		public ItemAttribute(Drive drive, int module, int table, int row, string name) : base(drive, module, table, row)
		{
			m_name = name;
		}
		#endregion

		#region public methods
		/// <summary>
		/// Points the attribute at the row that finally holds its value.
		/// </summary>
		public void SetMTR(int module, int table, int row)
		{
			m_module = module;
			m_table = table;
			m_row = row;
		}

		public override bool AddElement(Element element)
		{
			if (!(element is AttributeValue))
				return false;

			lock (m_children)
			{
				element.Parent = this;
				m_children.Add(element);
			}
			return true;
		}

		public override void Traverse(ITreeFillListener listener)
		{
		}

		/// <summary>
		/// Returns 0 so attributes add no part to the UI index.
		/// </summary>
		public override int GetIndexInParent()
		{
			return 0;
		}
		#endregion
	}
}
