using FileHandler;

namespace DCTDomain
{
	/// <summary>
	/// List of items to download, by ID or by name.
	/// </summary>
	public class DLList
	{
		/// <summary>
		/// Just for displaying results. We cant use code since it can be
		/// refreshed in case of identification by name.
		/// </summary>
		public int PreviouslyLoaded = 0;
		
		public bool ShowResultsDialog {get;private set;}
		
		/// <summary>
		/// Counts kept only for display, like PreviouslyLoaded.
		/// </summary>
		public int PreviouslyFailed = 0;
		
		public DLList(System.Collections.Generic.List<Item> items, bool useID, bool showResultsDialog)
		{
			Items = items;
			DLByID = useID;
			ShowResultsDialog = showResultsDialog;
		}
		
		public bool DLByID {get;private set;}
		
		public System.Collections.Generic.List<Item> Items {get;private set;}
		
	}
}
