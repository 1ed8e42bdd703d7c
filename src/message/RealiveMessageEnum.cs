/*
 * Order types that tag each message, so a receiver can tell messages apart by this value.
 */
using System;

namespace DalvoDex.overlay.message
{
	[Serializable]
	public enum RealiveMessageEnum
	{
		/// <summary>
		/// RealiveStart is 0. The aliases start, twitterSearchProcessInfo,
		/// NICH_NEXT_THREAD_SELECT_INFO and NICH_THREAD_INFO reuse the value before them and do not
		/// advance the count.
		/// </summary>
		RealiveStart, start = RealiveStart,
		RealiveEnd,
		Error,
		AppRequest,
		AppResponse,
		CommandLine,
		RealiveModify,
		OptionModify,
		ReceiveComment,
		TwitterSearchStart,
		TwitterSearchEnd,
		TwitterSearchOptionModify,
		TwitterSearchAddProcess, twitterSearchProcessInfo = TwitterSearchAddProcess,
		TwitterSearchRemoveProcess,
		TwitterSearchModifyProcess,
		TwitterSearchResultSend,
		NextThreadRequest,
		NextThreadResponse, NICH_NEXT_THREAD_SELECT_INFO = NextThreadResponse,
		CurrentThreadChange, NICH_THREAD_INFO = CurrentThreadChange,
		PostCommentRequest,
		PostCommentResponse
	}
}
