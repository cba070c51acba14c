/*
 * Common entity record with local and global urns and timestamps, an owner, names per language, a
 * publishing strategy and free-form visual properties. ContainerStruct and SelbetoStruct embed it
 * and start it from MakeEntityStruct.
 */
using System;
using Selbeto.Data.Enums;
using System.Collections.Generic;

namespace DaemonComponents.Persistence.Persisters.Interfaces.Business
{
	public struct EntityStruct
	{
		public Guid LocalUrn;
		public Guid GlobalUrn;

		/// <summary>
		/// 2^24 - 1 = 16777215, so every bit of the low three bytes is set; ThemeStruct and
		/// UserStruct use the same expression for their default colour.
		/// </summary>
		public static readonly uint Colour = ((uint)Math.Pow(2, 3 * 8) - 1);

		public LangEnum CreatorLangAtCreation;
		public LangEnum FirstNameLang;
		public DateTime LocalCreatedAt;
		public DateTime GlobalCreatedAt;
		public DateTime LocalUpdatedAt;
		public DateTime GlobalUpdatedAt;
		public Dictionary<LangEnum, string> Names;
		public Guid Owner;
		public PublishingStrategyEnum PublishingStrategy;
		public DateTime PublishingStrategyGlobalUpdatedAt;
		public DateTime PublishingStrategyLocalUpdatedAt;
		public Dictionary<string, object> VisualProperties;

		/// <summary>
		/// Both dictionaries are created here because default(EntityStruct) leaves them null.
		/// Copying the struct copies only the references, so copies share the same name and
		/// property dictionaries.
		/// </summary>
		public static EntityStruct MakeEntityStruct()
		{
			return new EntityStruct
			{
				LocalUrn = Guid.Empty,
				GlobalUrn = Guid.Empty,
				LocalCreatedAt = DateTime.MinValue,
				GlobalCreatedAt = DateTime.MinValue,
				LocalUpdatedAt = DateTime.MinValue,
				GlobalUpdatedAt = DateTime.MinValue,
				PublishingStrategy = PublishingStrategyEnum.Private,
				CreatorLangAtCreation = LangEnum.Uninitialized,
				Owner = Guid.Empty,
				FirstNameLang = LangEnum.Uninitialized,
				Names = new Dictionary<LangEnum, string>(),
				PublishingStrategyLocalUpdatedAt = DateTime.MinValue,
				PublishingStrategyGlobalUpdatedAt = DateTime.MinValue,
				VisualProperties = new Dictionary<string, object>()
			};
		}
	}
}
