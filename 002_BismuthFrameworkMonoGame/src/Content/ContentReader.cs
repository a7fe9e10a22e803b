using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Bismuth.Framework.Animations;
using Bismuth.Framework.Animations.EasingFunctions;
using Bismuth.Framework.Composite;
using Bismuth.Framework.Particles;
using Bismuth.Framework.Sprites;

namespace Bismuth.Framework.Content
{
	/// <summary>
	/// Builds objects from the elements of content description files: the element name is the
	/// class, attributes set its public properties and fields, child elements of a node are its
	/// children.
	/// </summary>
	internal class ContentReader
	{
		private static readonly char[] Separators = { ' ', ',', '\t' };
		private static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>();
		private readonly BismuthContentManager _contentManager;

		public ContentReader(BismuthContentManager contentManager)
		{
			this._contentManager = contentManager;
		}

		public INode ReadNode(XElement element)
		{
			if (element.Name.LocalName != "Include")
			{
				return (INode)this.ReadObject(element);
			}
			INode node = this._contentManager.Load<INode>((string)element.Attribute("Asset"));
			this.SetMembers(node, element, "Asset");
			foreach (XElement child in element.Elements())
			{
				node.Children.Add(this.ReadNode(child));
			}
			return node;
		}

		/// <summary>
		/// Creates the element's class and sets its members from the attributes.
		/// </summary>
		public object ReadObject(XElement element)
		{
			Type type = ResolveType(element);
			object value = Activator.CreateInstance(type, true);
			this.SetMembers(value, element, "Type");
			var node = value as INode;
			if (node != null)
			{
				foreach (XElement child in element.Elements())
				{
					node.Children.Add(this.ReadNode(child));
				}
			}
			return value;
		}

		public Animation ReadAnimation(XElement element)
		{
			var animation = new Animation();
			this.SetMembers(animation, element, "Loop");
			animation.IsLooping = (bool?)element.Attribute("Loop") ?? false;
			foreach (XElement trackElement in element.Elements("Track"))
			{
				var track = new AnimationTrack
				{
					NodeName = (string)trackElement.Attribute("Node"),
					PropertyName = (string)trackElement.Attribute("Property"),
					Parse = this.Parse
				};
				string easing = (string)trackElement.Attribute("Easing");
				if (easing != null)
				{
					track.Easing = (IEasingFunction)Activator.CreateInstance(typeof(SineEase).Assembly.GetType(typeof(SineEase).Namespace + "." + easing, true));
					string mode = (string)trackElement.Attribute("EasingMode");
					if (mode != null)
					{
						track.Easing.EasingMode = (EasingMode)Enum.Parse(typeof(EasingMode), mode);
					}
				}
				foreach (XElement key in trackElement.Elements("Key"))
				{
					track.Keys.Add(new AnimationKey { Frame = (float)key.Attribute("Frame"), Text = (string)key.Attribute("Value") });
				}
				track.Keys.Sort((a, b) => a.Frame.CompareTo(b.Frame));
				animation.Tracks.Add(track);
			}
			return animation;
		}

		public SpriteFrame[] ReadSpriteSheet(XElement element)
		{
			var texture = this._contentManager.Load<Texture2D>((string)element.Attribute("Texture"));
			var frames = new List<SpriteFrame>();
			int width = (int?)element.Attribute("FrameWidth") ?? 0;
			int height = (int?)element.Attribute("FrameHeight") ?? 0;
			if (width > 0 && height > 0)
			{
				int columns = Math.Max(texture.Width / width, 1);
				int count = (int?)element.Attribute("Count") ?? columns * Math.Max(texture.Height / height, 1);
				for (int i = 0; i < count; i++)
				{
					frames.Add(new SpriteFrame
					{
						Name = i.ToString(CultureInfo.InvariantCulture),
						Texture = texture,
						Rectangle = new Rectangle(i % columns * width, i / columns * height, width, height),
						Origin = new Vector2(width / 2f, height / 2f)
					});
				}
			}
			foreach (XElement frameElement in element.Elements("Frame"))
			{
				var frame = new SpriteFrame { Texture = texture };
				this.SetMembers(frame, frameElement, "Origin");
				string origin = (string)frameElement.Attribute("Origin");
				frame.Origin = origin != null ? (Vector2)this.Parse(typeof(Vector2), origin) : new Vector2(frame.Rectangle.Width / 2f, frame.Rectangle.Height / 2f);
				frames.Add(frame);
			}
			return frames.ToArray();
		}

		private void SetMembers(object target, XElement element, params string[] skipped)
		{
			Type type = target.GetType();
			foreach (XAttribute attribute in element.Attributes())
			{
				string name = attribute.Name.LocalName;
				if (skipped.Contains(name))
				{
					continue;
				}
				PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
				if (property != null && property.GetSetMethod(true) != null)
				{
					property.SetValue(target, this.Parse(property.PropertyType, attribute.Value));
					continue;
				}
				FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.Instance);
				if (field == null)
				{
					throw new ContentLoadException(type.Name + " has no settable member " + name);
				}
				field.SetValue(target, this.Parse(field.FieldType, attribute.Value));
			}
		}

		/// <summary>
		/// Reads a value of a type from its text in a description file.
		/// </summary>
		public object Parse(Type type, string text)
		{
			type = Nullable.GetUnderlyingType(type) ?? type;
			CultureInfo culture = CultureInfo.InvariantCulture;
			if (type == typeof(string) || type == typeof(object))
			{
				return text;
			}
			if (type.IsEnum)
			{
				return Enum.Parse(type, text);
			}
			if (type.IsPrimitive || type == typeof(decimal))
			{
				return Convert.ChangeType(text, type, culture);
			}
			if (type == typeof(Vector2))
			{
				float[] v = Numbers(text);
				return v.Length == 1 ? new Vector2(v[0]) : new Vector2(v[0], v[1]);
			}
			if (type == typeof(Point))
			{
				float[] v = Numbers(text);
				return new Point((int)v[0], (int)v[1]);
			}
			if (type == typeof(Rectangle))
			{
				float[] v = Numbers(text);
				return new Rectangle((int)v[0], (int)v[1], (int)v[2], (int)v[3]);
			}
			if (type == typeof(Color))
			{
				PropertyInfo named = typeof(Color).GetProperty(text.Trim(), BindingFlags.Public | BindingFlags.Static);
				if (named != null)
				{
					return named.GetValue(null);
				}
				float[] v = Numbers(text);
				return new Color((int)v[0], (int)v[1], (int)v[2], v.Length > 3 ? (int)v[3] : 255);
			}
			if (type == typeof(RandomFloat))
			{
				float[] v = Numbers(text);
				return new RandomFloat(v[0], v.Length > 1 ? v[1] : v[0]);
			}
			if (type == typeof(Texture2D))
			{
				return this._contentManager.Load<Texture2D>(text);
			}
			if (type == typeof(SpriteFrame))
			{
				return this._contentManager.Load<SpriteFrame>(text);
			}
			if (type == typeof(SpriteFont))
			{
				return this._contentManager.Load<SpriteFont>(text);
			}
			if (typeof(IParticleSystem).IsAssignableFrom(type))
			{
				return this._contentManager.Load<IParticleSystem>(text);
			}
			throw new ContentLoadException("Can't read a " + type.Name + " from \"" + text + "\"");
		}

		private static float[] Numbers(string text)
		{
			return text.Split(Separators, StringSplitOptions.RemoveEmptyEntries).Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
		}

		/// <summary>
		/// The class of an element: its Type attribute (a full name), else the node or particle
		/// system class of the loaded assemblies with the element's name.
		/// </summary>
		private static Type ResolveType(XElement element)
		{
			string fullName = (string)element.Attribute("Type");
			string name = fullName ?? element.Name.LocalName;
			Type type;
			lock (Types)
			{
				if (Types.TryGetValue(name, out type))
				{
					return type;
				}
				Type[] matches = AppDomain.CurrentDomain.GetAssemblies()
					.Where(a => !a.IsDynamic)
					.SelectMany(GetTypes)
					.Where(t => t.IsClass && !t.IsAbstract && (fullName != null ? t.FullName == fullName : t.Name == name)
						&& (typeof(INode).IsAssignableFrom(t) || typeof(IParticleSystem).IsAssignableFrom(t)))
					.ToArray();
				if (matches.Length != 1)
				{
					throw new ContentLoadException(matches.Length == 0
						? "No node or particle system class named " + name
						: "Several classes named " + name + ": give the element a Type attribute with the full name");
				}
				Types[name] = matches[0];
				return matches[0];
			}
		}

		private static IEnumerable<Type> GetTypes(Assembly assembly)
		{
			try
			{
				return assembly.GetTypes();
			}
			catch (ReflectionTypeLoadException e)
			{
				return e.Types.Where(t => t != null);
			}
		}
	}
}
