/*
 * A leaf node in the Element tree that carries a name and a replaceable value; it refuses children
 * and does nothing when traversed.
 */
using System;

namespace DCTDomain
{
	public class AttributeValue : Element
	{
		
		#region properties
		private string m_name;
		private object m_value;
		
		public object Value
		{
			get { return m_value; }
			set { m_value = value; }
		}
		public string Name
		{
			get { return m_name; }
		}
		#endregion

		#region constructors
		public AttributeValue(Drive drive, int module, int table, int row,
		                      string name, object value) : base(drive, module, table, row)
		{
			m_name = name;
			m_value = value;
		}
		#endregion

		#region public methods
		public override bool AddElement(Element element)
		{
			throw new Exception("Hey! Don't add anything to leaf!");
		}
		
		public override void Traverse(ITreeFillListener listener)
		{
		}
		
		#endregion
		
		/// <summary>
		/// Returning 0 ends Element's UI index walk at once, so GetUIIndex on this node gives
		/// false.
		/// </summary>
		public override int GetIndexInParent()
		{
			return 0;
		}
	}
}
