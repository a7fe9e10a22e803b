using System;
using System.Collections.Generic;
using System.IO;

using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Mortis.src.GameStates
{
    /// <summary>
    /// Loads textures from .png and sounds from .wav files under the content root, as no .xnb
    /// files are built here; any other asset goes to the usual .xnb loader. Assets are cached by
    /// name and disposed on Unload.
    /// </summary>
    public class RawContentManager : ContentManager
    {
        private readonly Dictionary<string, object> loaded = new Dictionary<string, object>();

        public RawContentManager(IServiceProvider services, string rootDirectory)
            : base(services, rootDirectory)
        {
        }

        private string FullPath(string assetName, string extension)
        {
            return System.IO.Path.Combine(AppContext.BaseDirectory, RootDirectory, assetName + extension);
        }

        public override T Load<T>(string assetName)
        {
            object asset;
            if (loaded.TryGetValue(assetName, out asset))
                return (T)asset;

            if (typeof(T) == typeof(Texture2D) && File.Exists(FullPath(assetName, ".png")))
            {
                IGraphicsDeviceService graphics = (IGraphicsDeviceService)ServiceProvider.GetService(typeof(IGraphicsDeviceService));
                using (Stream stream = File.OpenRead(FullPath(assetName, ".png")))
                    asset = Texture2D.FromStream(graphics.GraphicsDevice, stream, DefaultColorProcessors.PremultiplyAlpha);
            }
            else if (typeof(T) == typeof(SoundEffect) && File.Exists(FullPath(assetName, ".wav")))
            {
                asset = LoadSoundEffect(assetName);
            }
            else
            {
                return base.Load<T>(assetName);
            }
            loaded[assetName] = asset;
            return (T)asset;
        }

        /// <summary>
        /// A sound read from its .wav, not cached: the caller owns it.
        /// </summary>
        public SoundEffect LoadSoundEffect(string assetName)
        {
            using (Stream stream = File.OpenRead(FullPath(assetName, ".wav")))
                return SoundEffect.FromStream(stream);
        }

        public override void Unload()
        {
            foreach (object asset in loaded.Values)
            {
                IDisposable disposable = asset as IDisposable;
                if (disposable != null)
                    disposable.Dispose();
            }
            loaded.Clear();
            base.Unload();
        }
    }
}
