using System.Collections;

namespace JALMENIA.ApplicationStandard.ApplicationBlocks.ExceptionManagement
{
	/// <summary>
	/// Defines information about the current state of the exception management configuration.
	/// </summary>
	public class ExceptionManagementSettings
	{
		/// <summary>
		/// Defines if exception management is OFF, and no exceptions will be published.
		/// </summary>
		private ExceptionManagementMode mode = ExceptionManagementMode.On;

		/// <summary>
		/// Defines the list of current exception publishers.
		/// </summary>
		private ArrayList publishers = new ArrayList();

		/// <summary>
		/// Gets or sets the mode of the exception management framework.
		/// </summary>
		public ExceptionManagementMode Mode
		{
			// Mode starts On and any value can be set; nothing here checks it when publishers are
			// added.
			get
			{
				return mode;
			}
			set
			{
				mode = value;
			}
		}

		/// <summary>
		/// Gets the list of currently defined publishers.
		/// </summary>
		public ArrayList Publishers
		{
			get
			{
				// The live list is returned, not a copy, so callers that add or remove entries
				// change the settings directly.
				return publishers;
			}
		}

		/// <summary>
		/// Adds a publisher to the list of exception publishers.
		/// </summary>
		public void AddPublisher(PublisherSettings publisher)
		{
			// No null or duplicate check is made, so the same publisher can be listed twice.
			publishers.Add(publisher);
		}
	}
}
