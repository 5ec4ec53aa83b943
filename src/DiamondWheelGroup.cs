/*
 * Holds one numbered group of wheel prize entries, each a DData record of item id, amount and rate
 * string appended by Add.
 */
using System.Collections.Generic;
using ETModel;
using MongoDB.Bson.Serialization.Attributes;

namespace ETHotfix
{
	public class DiamondWheelGroup : IGroupData<DData>
	{
		private List<DData> m_Datas = new List<DData>();

		public int Id { get; private set; }
		/// <summary>
		/// Returns the live list, not a copy.
		/// </summary>
		public List<DData> Datas
		{
			get
			{
				return m_Datas;
			}
		}

		public static DiamondWheelGroup Create(int id)
		{
			return new DiamondWheelGroup
			{
				Id = id
			};
		}

		/// <summary>
		/// 添加一条抽奖内容
		/// </summary>
		public void Add(int itemId, int amount, string rate)
		{
			m_Datas.Add(new DData("id", itemId, "amount", amount, "rate", rate));
		}

	}
}
