/*
 * Base node of a tree keyed by module, table and row numbers, with a parent link and a child list
 * that subclasses fill through AddElement. Several properties resolve by walking up the parents:
 * base addresses and table count come from the nearest ancestor that has them, and visibility
 * combines the node's own attribute children with its parents' visibility. A dotted tree path is
 * built from child list positions, and a UI index from GetIndexInParent.
 */
using System;
using System.Collections.Generic;
using FileHandler;
using CommUtils;
using DataLogger;

namespace DCTDomain
{
	[Serializable]
	public abstract class Element
	{
		
		#region properties
		protected int m_module;
		protected int m_table;
		protected int m_row;
		private Element m_parent;
		protected List<Element> m_children = new List<Element>();
		protected Drive m_drive;
		/// <summary>
		/// Used only together with m_TableListBaseAddress; the getter ignores it while that address
		/// is null.
		/// </summary>
		private ushort m_TableListTableCount = 0;
		
		private uint? m_FlashHeaderBaseAddress = null;
		private uint? m_TableListBaseAddress = null;
		
		private VCXPackage m_BasePackage = null;
		
		private bool m_NoIndexUsed;
		
		public int Module
		{
			get { return m_module; }
		}
		
		public int Table
		{
			get { return m_table; }
		}
		
		public int Row
		{
			get { return m_row; }
		}
		
		public Element Parent
		{
			get { return m_parent; }
			set { m_parent = value; }
		}
		
		public List<Element> Children
		{
			get { return m_children; }
		}
		
		public Drive Drive
		{
			get { return m_drive;}
			set { m_drive = value; }
		}
		
		public bool Visible
		{
			get { return IsVisible(); }
		}
		
		// If this is known, gets own value, otherwise nearest parent with value...
		public uint? FlashHeaderBaseAddress {
			get {
				if (m_FlashHeaderBaseAddress == null)
				{
					if (Parent != null)
					{
						return Parent.FlashHeaderBaseAddress;
					}
					
					return null;
				}
				return m_FlashHeaderBaseAddress;
			}
			set { m_FlashHeaderBaseAddress = value; }
		}
		
		public uint? TableListBaseAddress
		{
			get {
				if (m_TableListBaseAddress == null)
				{
					if (Parent != null)
					{
						return Parent.TableListBaseAddress;
					}
					
					return null;
				}
				return m_TableListBaseAddress;
			}
			set { m_TableListBaseAddress = value; }
		}
		
		/// <summary>
		/// Checks only this node's own fields, so a node that merely inherits an address gives
		/// false.
		/// </summary>
		public bool HasTableListOrFlashHeaderBaseAddress {
			get {
				if (m_TableListBaseAddress != null || m_FlashHeaderBaseAddress != null)
				{
					return true;
				}
				
				return false;
			}
		}
		
		/// <summary>
		/// Returns this node when it is an ItemGroup whose parent has module 0, otherwise asks the
		/// parent; the top node, having no parent, gives null.
		/// </summary>
		public ItemGroup ModuleRootParent {
			get {
				if ((Parent != null)) {
					if ((Parent.Module == 0) && (this is ItemGroup)) {
						return (ItemGroup)this;
					}
					return Parent.ModuleRootParent;
				}
				return null;
			}
		}
		
		public ushort TableListTableCount
		{
			// Inheritance depends on the table list address, not the count: a node with its own
			// address returns its own count even when that is 0.
			get {
				if (m_TableListBaseAddress == null)
				{
					if (Parent != null)
					{
						return Parent.TableListTableCount;
					}
					
					return 0;
				}
				return m_TableListTableCount;
			}
			set { m_TableListTableCount = value; }
		}
		
		public bool IsFirstParent
		{
			// True at the top of the tree, or for an ItemGroup with NoIndex set or a non-empty
			// DefaultName.
			get {
				if (Parent == null) {
					return true;
				}
				
				if (this is ItemGroup) {
					
					if (m_NoIndexUsed == true) {
						return true;
					}
					
					if (((ItemGroup)this).DefaultName != string.Empty) {
						return true;
					}
				}
				
				return false;
			}
		}
		
		public bool NoIndex{
			get { return m_NoIndexUsed; }
			set { m_NoIndexUsed = value; }
		}


		
		#endregion
		
		#region constructors
		public Element(Drive drive, int module, int table, int row)
		{
			m_module = module;
			m_table = table;
			m_row = row;
			
			m_parent = null;
			m_drive = drive;
		}
		#endregion
		
		#region public methods
		
		public SortableIndex SortingIndex {
			get {
				string index = string.Empty;
				GetTreeIndexString(ref index);
				return new SortableIndex(index);
			}
		}
		
		/// <summary>
		/// Expects Value to start empty; the loop prepends one index per level, and the result is
		/// true only if something was added.
		/// </summary>
		public bool GetUIIndex(ref string Value) {
			GetUIIndexLoop(this, ref Value);
			if (Value != null && Value != ""){
				return true;
			}
			else {
				return false;
			}
		}

		/// <summary>
		/// Prepends ".n" for the node's 1-based place among its siblings, then recurses upward; the
		/// top node prepends "1". The third child of the second child of the top gives ".3", then
		/// ".2.3", then "1.2.3".
		/// </summary>
		public void GetTreeIndexString(ref string index)
		{
			int indexInParent = GetTreeIndexInParent();
			
			if (indexInParent != 0) {
				
				index = index.Insert(0, "." + indexInParent.ToString());
				
				Parent.GetTreeIndexString(ref index);
				
			}
			else {
				index = index.Insert(0, "1");
			}
		}
		
		public bool IsParentOf(Element element)
		{
			if (Children.Contains(element)) {
				return true;
			}
			
			foreach (Element child in Children) {
				if (child.IsParentOf(element)) {
					return true;
				}
			}
			
			return false;
		}
		#endregion
		#region private methods
		
		private int GetTreeIndexInParent()
		{
			if (Parent != null) {
				// IndexOf gives -1 when the parent's list lacks this node, which yields 0 and ends
				// the path as if at the top.
				return Parent.Children.IndexOf(this) + 1;
			}
			
			return 0;
		}
		
		private void GetUIIndexLoop(Element element, ref string Value) {
			int index = element.GetIndexInParent();
			
			// A level whose GetIndexInParent is 0 ends the walk, so its ancestors add nothing.
			if (index == 0) {
				return;
			}
			
			if (Value == string.Empty) {
				Value = Convert.ToString(index);
			} else {
				Value = Convert.ToString(index) +"." + Value;
			}
			
			GetUIIndexLoop(element.Parent, ref Value);
		}
		
		public abstract bool AddElement(Element element);

		public abstract void Traverse(ITreeFillListener listener);

		public abstract int GetIndexInParent();
		
		
		// If there are no attributes, the element is visible.
		private bool IsVisible()
		{
			bool visible = true;

			// In VCX parameter defaults, we want this
			if (this is ItemGroup && WelvoviaDefinitions.IsDownloadableTable(Table, Module) == false) {
				return false;
			}
			
			try
			{
				lock (Children)
				{
					foreach (Element element in Children)
					{
						int value;
						
						if ((element as ItemAttribute) != null)
						{
							// VisibleLock and Conceal/OptVar only mark the node hidden and let the
							// scan go on, while MenuVisibleLock and the Hidden flag return at
							// once. Null values or values that don't parse as numbers are ignored.
							if (((ItemAttribute)element).Name.Equals("VisibleLock"))
							{
								value = 0;
								if ((((ItemAttribute)element).Value != null) && int.TryParse(((ItemAttribute)element).Value.ToString(), out value))
								{
									if (value != 0)
										visible = false;
								}
							}
							
							if (((ItemAttribute)element).Name.Equals("MenuVisibleLock"))
							{
								value = 0;
								if ((((ItemAttribute)element).Value != null) && int.TryParse(((ItemAttribute)element).Value.ToString(), out value))
								{
									if (value != 0)
										return false;
								}
							}
							
							if ((((ItemAttribute)element).Name.Equals("Attributes")) || ((ItemAttribute)element).Name.Equals("MenuAttributes"))
							{
								value = 0;
								if ((((ItemAttribute)element).Value != null) && int.TryParse(((ItemAttribute)element).Value.ToString(), out value))
								{
									if ((value & (int)AttributeFlags.Hidden) != 0)
										return false;
								}
							}
							
							if ((((ItemAttribute)element).Name.Equals("Conceal")) || ((ItemAttribute)element).Name.Equals("OptVar"))
							{
								short val = 0;
								if ((((ItemAttribute)element).Value != null) && short.TryParse(((ItemAttribute)element).Value.ToString(), out val))
								{
									// Only bit 0 counts: Conceal "3" hides the node, "2" does not.
									if ((val & 0x01) != 0)
										visible = false;
								}
							}
						}
					}
				}
			}
			catch (Exception) { }
			
			// A node that passes its own checks is still hidden when any ancestor is hidden,
			// because IsParentVisible reads Parent.Visible recursively.
			if (visible == false)
				return visible;
			else
				return IsParentVisible();
		}
		
		private bool IsParentVisible()
		{
			return (Parent == null || Parent.Visible);
		}
		
		protected void ReplaceVarValues(int moduleID, int tableID, int rowID, object value)
		{
			foreach (Element element in Children)
			{
				// Matches a VarName value whose parent attribute has the given module, table and
				// row, and sets that attribute's value; the recursion skips AttributeValue leaves.
				if (((element as AttributeValue) != null) && (((AttributeValue)element).Name == "VarName") &&
				    moduleID == ((ItemAttribute)element.Parent).Module &&
				    tableID == ((ItemAttribute)element.Parent).Table &&
				    rowID == ((ItemAttribute)element.Parent).Row)
				{
					((ItemAttribute)element.Parent).Value = value;
				}
				
				if ((element as AttributeValue) == null) element.ReplaceVarValues(moduleID, tableID, rowID, value);
			}
		}
		
		protected void FindVarAttributes()
		{
			foreach (Element element in Children)
			{
				if (((element as AttributeValue) != null) && (((AttributeValue)element).Name == "VarName"))
				{
					// Prints this node's numbers, not those of the attribute found.
					Console.WriteLine("Var in " + ((ItemAttribute)element.Parent).Name + " M" + Module + " T" + Table + " R" + Row);
				}
				
				if ((element as AttributeValue) == null) element.FindVarAttributes();
			}
		}
		
		public bool HasParentWithModuleNumber(int number)
		{
			// Checks this node itself first, then each ancestor.
			return ((Module == number) || (Parent != null && Parent.HasParentWithModuleNumber(number)));
		}
		
		public bool HasParentWithModuleTableNumber(int module, int table)
		{
			return ((Module == module && Table == table) || (Parent != null && Parent.HasParentWithModuleTableNumber(module, table)));
		}
		#endregion
	}
}
