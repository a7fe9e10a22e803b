using System;
using System.IO;
using Bismuth.Framework.Animations;
using Bismuth.Framework.Composite;
using Bismuth.Framework.Content;
using Bismuth.Framework.Particles;
using Bismuth.Framework.Particles.Systems;
using Bismuth.Framework.Primitives;
using Microsoft.Xna.Framework;
using Xunit;

namespace Bismuth.Tests
{
	public class ContentTests : IDisposable
	{
		private readonly string _root = Path.Combine(Path.GetTempPath(), "bismuth-tests-" + Guid.NewGuid().ToString("N"));
		private readonly BismuthContentManager _content;

		public ContentTests()
		{
			Write("Composites/Gun", @"<Node Name=""Gun"" Scale=""0.5"">
  <CirclePrimitive Name=""Hit"" Radius=""12"" Position=""3 4"" />
  <ParticleEmitter Name=""SmokeEmitter"" ParticleSystemName=""Smoke"" IsEnabled=""true"" EmitRate=""20"" />
  <ParticleEmitter Name=""DustEmitter"" ParticleSystemName=""NoSuchSystem"" />
</Node>");
			Write("Composites/Tank", @"<Node Name=""Tank"">
  <Node Name=""Mount"" Position=""10 0"">
    <Include Asset=""Composites/Gun"" Name=""Left"" Position=""0 -5"" />
    <Include Asset=""Composites/Gun"" Name=""Right"" Position=""0 5"" />
  </Node>
</Node>");
			Write("Animations/Door", @"<Animations>
  <Animation Name=""Other"" Fps=""10""><Track Node=""Door"" Property=""Opacity""><Key Frame=""0"" Value=""0"" /></Track></Animation>
  <Animation Name=""Open"" Fps=""10"">
    <Track Node=""Door"" Property=""Position"">
      <Key Frame=""0"" Value=""0 0"" />
      <Key Frame=""10"" Value=""100 0"" />
    </Track>
    <Track Node=""Door"" Property=""IsVisible"">
      <Key Frame=""0"" Value=""true"" />
      <Key Frame=""5"" Value=""false"" />
    </Track>
  </Animation>
  <Animation Name=""Spin"" Fps=""10"" Loop=""true"">
    <Track Node=""Door"" Property=""Rotation"" Easing=""SineEase"" EasingMode=""InOut"">
      <Key Frame=""0"" Value=""0"" />
      <Key Frame=""10"" Value=""1"" />
    </Track>
  </Animation>
</Animations>");
			Write("ParticleSystems/Smoke", @"<SpriteParticleSystem Count=""3"" Life=""1"" Speed=""10 20"" />");
			this._content = new BismuthContentManager(new GameServiceContainer(), this._root);
		}

		public void Dispose()
		{
			Directory.Delete(this._root, true);
		}

		private void Write(string asset, string xml)
		{
			string path = Path.Combine(this._root, asset + ".xml");
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, xml);
		}

		private static GameTime Seconds(double seconds)
		{
			return new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(seconds));
		}

		[Fact]
		public void NodeTreesAreBuiltFreshWithIncludes()
		{
			INode tank = this._content.Load<INode>("Composites/Tank");
			INode again = this._content.Load<INode>("Composites/Tank", true);

			Assert.NotSame(tank, again);
			var hit = NodeTree.Find<CirclePrimitive>(tank, "Hit");
			Assert.Equal(12f, hit.Radius);
			Assert.Equal("Right", tank.Children[0].Children[1].Name);
			Assert.Equal(new Vector2(0, 5), tank.Children[0].Children[1].Position);
			Assert.Equal(0.5f, tank.Children[0].Children[1].Scale);

			hit.Radius = 1;
			Assert.Equal(12f, NodeTree.Find<CirclePrimitive>(again, "Hit").Radius);
			Assert.Throws<Microsoft.Xna.Framework.Content.ContentLoadException>(() => this._content.Load<INode>("Composites/Missing"));
		}

		[Fact]
		public void ParticleSystemsAreCachedAndEmittersBoundByName()
		{
			var smoke = this._content.Load<IParticleSystem>("ParticleSystems/Smoke");
			Assert.Same(smoke, this._content.Load<IParticleSystem>("ParticleSystems/Smoke"));
			Assert.NotSame(smoke, this._content.Load<IParticleSystem>("ParticleSystems/Smoke", true));

			INode gun = this._content.Load<INode>("Composites/Gun");
			ParticleEmitterTree.Bind(gun, new System.Collections.Generic.Dictionary<string, IParticleSystem> { { "Smoke", smoke } });
			var smokeEmitter = NodeTree.Find<IParticleEmitter>(gun, "SmokeEmitter");
			var dustEmitter = NodeTree.Find<IParticleEmitter>(gun, "DustEmitter");
			Assert.Same(smoke, smokeEmitter.ParticleSystem);
			Assert.Null(dustEmitter.ParticleSystem);
			dustEmitter.Emit();

			smokeEmitter.Emit();
			Assert.Equal(3, ((SpriteParticleSystem)smoke).ParticleCount);
			NodeTree.Update(gun, Seconds(0.025));
			Assert.Equal(6, ((SpriteParticleSystem)smoke).ParticleCount);
			smoke.Update(Seconds(1.5));
			Assert.Equal(0, ((SpriteParticleSystem)smoke).ParticleCount);
		}

		[Fact]
		public void AnimationPlaysToItsEndHoldsAndPlaysBack()
		{
			var door = new Node { Name = "Door" };
			var root = new Node();
			root.Children.Add(door);
			Animation open = this._content.Load<Animation>("Animations/Door#Open");
			Assert.NotSame(open, this._content.Load<Animation>("Animations/Door#Open"));
			open.Bind(root);

			open.Update(Seconds(0.5));
			Assert.Equal(Vector2.Zero, door.Position);

			open.Play();
			open.Update(Seconds(0.5));
			Assert.Equal(new Vector2(50, 0), door.Position);
			Assert.False(door.IsVisible);
			open.Update(Seconds(2));
			Assert.Equal(AnimationState.Completed, open.State);
			Assert.Equal(AnimationState.Finished, open.State);
			Assert.Equal(new Vector2(100, 0), door.Position);
			open.Update(Seconds(1));
			Assert.Equal(AnimationState.Completed, open.State);

			open.Direction = AnimationDirection.Backward;
			open.Play();
			open.Update(Seconds(0.8));
			Assert.Equal(20f, door.Position.X, 3);
			open.Update(Seconds(1));
			Assert.Equal(AnimationState.Completed, open.State);
			Assert.Equal(Vector2.Zero, door.Position);
			Assert.True(door.IsVisible);

			open.Reset();
			Assert.Equal(AnimationState.Stopped, open.State);
			door.Position = new Vector2(7, 7);
			open.Update(0);
			Assert.Equal(Vector2.Zero, door.Position);
		}

		[Fact]
		public void LoopingAnimationWrapsAndEases()
		{
			var door = new Node { Name = "Door" };
			Animation spin = this._content.Load<Animation>("Animations/Door#Spin");
			spin.Bind(door);
			spin.Play();
			spin.Update(Seconds(1.5));
			Assert.Equal(AnimationState.Playing, spin.State);
			Assert.Equal(0.5f, door.Rotation, 4);
			spin.Update(Seconds(0.25));
			Assert.True(door.Rotation > 0.75f);

			spin.Fps = 0;
			spin.Update(Seconds(1));
			Assert.Equal(7.5f, spin.Time, 3);
		}
	}
}
