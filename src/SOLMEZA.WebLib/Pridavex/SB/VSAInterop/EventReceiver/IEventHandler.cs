/*
 * Contract for a receiver that gets one Event per HandleEvent call.
 */
namespace Pridavex.SB.VSAInterop.EventReceiver
{
	public interface IEventHandler
	{
		void HandleEvent(Event receivedEvent);
	}
}
