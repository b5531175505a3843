namespace quatevio.Plugin.Internal
{
	/// <summary>
	/// Interface of a helper for loading plugins of <typeparamref name="TPluginInterface"/>.
	/// </summary>
	/// <typeparam name="TPluginInterface">The interface of the plugin wrapper. TPluginInterface has to derive from <see cref="IPluginInternal"/>.</typeparam>
	public interface IPluginLoader<TPluginInterface> where TPluginInterface : IPluginInternal
	{
		/// <summary>
		/// Returns null instead of throwing when the plugin is disabled, not configured or fails to
		/// load.
		/// </summary>
		TPluginInterface Load<TPluginWrapper>(PluginSettings pluginSettings) where TPluginWrapper: AbstractPluginWrapper<TPluginInterface>;
	}
}
