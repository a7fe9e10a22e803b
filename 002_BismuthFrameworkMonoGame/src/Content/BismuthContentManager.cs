using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Bismuth.Framework.Animations;
using Bismuth.Framework.Composite;
using Bismuth.Framework.Particles;
using Bismuth.Framework.Sprites;

namespace Bismuth.Framework.Content
{
	/// <summary>
	/// Loads the game's content from the content root: textures from .png, sounds from .wav, node
	/// trees, animations, particle systems and sprite sheets from .xml description files (an asset
	/// name "file#name" picks the item called name in the file), anything else from .xnb. Node
	/// trees and animations are built anew on every load; other assets are cached.
	/// </summary>
	public class BismuthContentManager : ContentManager, IContentManager
	{
		private readonly Dictionary<string, object> _cache = new Dictionary<string, object>();
		private readonly Dictionary<string, XElement> _files = new Dictionary<string, XElement>();
		private readonly ContentReader _reader;

		public BismuthContentManager(IServiceProvider serviceProvider, string rootDirectory)
			: base(serviceProvider, rootDirectory)
		{
			this._reader = new ContentReader(this);
		}

		public override T Load<T>(string assetName)
		{
			return this.Load<T>(assetName, false);
		}

		public T Load<T>(string assetName, bool newInstance)
		{
			Type type = typeof(T);
			if (type == typeof(Animation))
			{
				return (T)(object)this._reader.ReadAnimation(this.GetElement(assetName));
			}
			if (typeof(INode).IsAssignableFrom(type))
			{
				return (T)this._reader.ReadNode(this.GetElement(assetName));
			}
			if (type == typeof(Texture2D) || type == typeof(SoundEffect) || type == typeof(SpriteFrame) || type == typeof(SpriteFrame[]) || typeof(IParticleSystem).IsAssignableFrom(type))
			{
				object asset;
				string key = type.Name + ":" + assetName;
				if (newInstance || !this._cache.TryGetValue(key, out asset))
				{
					asset = this.LoadAsset(type, assetName);
					if (!newInstance)
					{
						this._cache[key] = asset;
					}
				}
				return (T)asset;
			}
			if (File.Exists(this.GetPath(assetName.Split('#')[0], ".xml")))
			{
				return (T)this._reader.ReadObject(this.GetElement(assetName));
			}
			return base.Load<T>(assetName);
		}

		private object LoadAsset(Type type, string assetName)
		{
			if (type == typeof(Texture2D))
			{
				using (Stream stream = File.OpenRead(this.GetPath(assetName, ".png")))
				{
					return Texture2D.FromStream(this.GetGraphicsDevice(), stream, DefaultColorProcessors.PremultiplyAlpha);
				}
			}
			if (type == typeof(SoundEffect))
			{
				using (Stream stream = File.OpenRead(this.GetPath(assetName, ".wav")))
				{
					return SoundEffect.FromStream(stream);
				}
			}
			if (type == typeof(SpriteFrame[]))
			{
				return this._reader.ReadSpriteSheet(this.GetElement(assetName));
			}
			if (type == typeof(SpriteFrame))
			{
				string[] parts = assetName.Split('#');
				SpriteFrame[] frames = this.Load<SpriteFrame[]>(parts[0]);
				int index;
				SpriteFrame frame = frames.FirstOrDefault(f => f.Name == parts[1]);
				if (frame == null && int.TryParse(parts[1], out index))
				{
					frame = frames[index];
				}
				if (frame == null)
				{
					throw new ContentLoadException("No frame " + parts[1] + " in " + parts[0]);
				}
				return frame;
			}
			return this._reader.ReadObject(this.GetElement(assetName));
		}

		internal GraphicsDevice GetGraphicsDevice()
		{
			return ((IGraphicsDeviceService)this.ServiceProvider.GetService(typeof(IGraphicsDeviceService))).GraphicsDevice;
		}

		/// <summary>
		/// The file of an asset name under the content root (relative to the program's folder).
		/// </summary>
		public string GetPath(string assetName, string extension)
		{
			return Path.Combine(AppContext.BaseDirectory, this.RootDirectory, assetName + extension);
		}

		/// <summary>
		/// The root element of the description file, or for "file#name" the top-level element of
		/// the file whose Name is name.
		/// </summary>
		private XElement GetElement(string assetName)
		{
			string[] parts = assetName.Split('#');
			XElement root;
			if (!this._files.TryGetValue(parts[0], out root))
			{
				string path = this.GetPath(parts[0], ".xml");
				if (!File.Exists(path))
				{
					throw new ContentLoadException("The content file " + path + " was not found.");
				}
				root = XDocument.Load(path).Root;
				this._files[parts[0]] = root;
			}
			if (parts.Length == 1)
			{
				return root;
			}
			XElement element = root.Elements().FirstOrDefault(e => (string)e.Attribute("Name") == parts[1]);
			if (element == null)
			{
				throw new ContentLoadException("No item " + parts[1] + " in " + parts[0]);
			}
			return element;
		}
	}
}
