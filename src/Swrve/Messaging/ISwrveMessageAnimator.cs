/*
 * Hooks for setting up and animating a message format and its buttons, including the pressed
 * state, plus a query for whether a format counts as dismissed.
 */
using UnityEngine;

using Swrve.Messaging;

namespace Swrve.Messaging
{
	public interface ISwrveMessageAnimator
	{
		void InitMessage(SwrveMessageFormat format);
		void AnimateMessage(SwrveMessageFormat format);
		void AnimateButton(SwrveButton button);
		void AnimateButtonPressed(SwrveButton button);
		bool IsMessageDismissed(SwrveMessageFormat format);
	}
}
