using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework;
using Bismuth.Framework.Animations.EasingFunctions;
using Bismuth.Framework.Composite;

namespace Bismuth.Framework.Animations
{
	/// <summary>
	/// A key frame: a value of the track's property at a frame.
	/// </summary>
	public class AnimationKey
	{
		public float Frame { get; set; }

		/// <summary>
		/// The value as written in the content file; read into <see cref="Value"/> on Bind, when
		/// the type of the property is known.
		/// </summary>
		public string Text { get; set; }
		public object Value { get; set; }
	}

	/// <summary>
	/// The keys of one property of one named node. Floats, vectors and colours are interpolated
	/// (through the easing function when there is one), other values hold until the next key.
	/// </summary>
	public class AnimationTrack
	{
		private object _target;
		private PropertyInfo _property;
		private FieldInfo _field;

		public AnimationTrack()
		{
			this.Keys = new List<AnimationKey>();
		}

		public string NodeName { get; set; }
		public string PropertyName { get; set; }
		public IEasingFunction Easing { get; set; }

		/// <summary>
		/// Reads a key's text as a value of the bound property's type.
		/// </summary>
		public Func<Type, string, object> Parse { get; set; }
		public List<AnimationKey> Keys { get; private set; }

		public float Length
		{
			get { return this.Keys.Count == 0 ? 0 : this.Keys[this.Keys.Count - 1].Frame; }
		}

		public void Bind(INode root)
		{
			this._target = NodeTree.Find(root, this.NodeName);
			this._property = null;
			this._field = null;
			if (this._target != null)
			{
				Type type = this._target.GetType();
				this._property = type.GetProperty(this.PropertyName, BindingFlags.Public | BindingFlags.Instance);
				if (this._property == null)
				{
					this._field = type.GetField(this.PropertyName, BindingFlags.Public | BindingFlags.Instance);
				}
				Type valueType = this._property != null ? this._property.PropertyType : this._field != null ? this._field.FieldType : null;
				if (valueType != null && this.Parse != null)
				{
					foreach (AnimationKey key in this.Keys)
					{
						if (key.Text != null)
						{
							key.Value = this.Parse(valueType, key.Text);
						}
					}
				}
			}
		}

		public void Apply(float frame)
		{
			if (this._target == null || this.Keys.Count == 0 || (this._property == null && this._field == null))
			{
				return;
			}
			object value = this.GetValue(frame);
			if (this._property != null)
			{
				this._property.SetValue(this._target, value);
			}
			else
			{
				this._field.SetValue(this._target, value);
			}
		}

		private object GetValue(float frame)
		{
			int next = 0;
			while (next < this.Keys.Count && this.Keys[next].Frame <= frame)
			{
				next++;
			}
			if (next == 0)
			{
				return this.Keys[0].Value;
			}
			AnimationKey from = this.Keys[next - 1];
			if (next == this.Keys.Count)
			{
				return from.Value;
			}
			AnimationKey to = this.Keys[next];
			float t = (frame - from.Frame) / (to.Frame - from.Frame);
			if (this.Easing != null)
			{
				t = this.Easing.Ease(t);
			}
			if (from.Value is float)
			{
				return MathHelper.Lerp((float)from.Value, (float)to.Value, t);
			}
			if (from.Value is Vector2)
			{
				return Vector2.Lerp((Vector2)from.Value, (Vector2)to.Value, t);
			}
			if (from.Value is Color)
			{
				return Color.Lerp((Color)from.Value, (Color)to.Value, t);
			}
			return from.Value;
		}
	}
}
