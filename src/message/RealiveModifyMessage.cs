/*
 * Carries an NG rule list and a TCP port number under the RealiveModify order type.
 */
using System;
using System.Collections.Generic;
using DalvoDex.overlay.data;

namespace DalvoDex.overlay.message
{
	[Serializable]
	public class RealiveModifyMessage : RealiveMessage
	{
		public int tcpPort { get; set; }

		public List<NGInfo> ngList { get; set; }

		public RealiveModifyMessage()
		{
			this.orderType = RealiveMessageEnum.RealiveModify;
		}
	}
}
