namespace Tvsu.Sdk.Event
{

	/// <summary>
	/// Represents an CommonProcessEvent.
	/// </summary>
	public class CommonProcessEvent:AbstractEvent
	{
		/// <summary>
		///  Default Synthetic Empty Constructor *
		/// </summary>
		public CommonProcessEvent()
		{}
	}
}
