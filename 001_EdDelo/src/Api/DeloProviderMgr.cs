using System;

namespace EdDelo.Api
{
	/// <summary>
	/// Программа, которая работает с СЭД через библиотеку
	/// </summary>
	public enum AppTag
	{
		SolteTia
	}

	/// <summary>
	/// Создание провайдера СЭД по способу доступа
	/// </summary>
	public static class DeloProviderMgr
	{
		public static IDeloProvider GetProvider(DeloApiKind apiKind, AppTag appTag)
		{
			switch (apiKind)
			{
				case DeloApiKind.Server:
					return new GrafProvider();
				case DeloApiKind.Eapi:
					return new EapiProvider();
				default:
					throw new ArgumentOutOfRangeException(nameof(apiKind));
			}
		}
	}
}
