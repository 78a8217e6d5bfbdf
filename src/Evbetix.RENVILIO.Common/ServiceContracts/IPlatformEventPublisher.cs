/*
 * Lets callers register a callback to run when the SPS data engine initializes.
 */
using System;

namespace Evbetix.RENVILIO.Common.ServiceContracts
{
	public interface IPlatformEventPublisher
	{
		void SubscribeToSPSDataEngineInitialization(Action callback);
	}
}
