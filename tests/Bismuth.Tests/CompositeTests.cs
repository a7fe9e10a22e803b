using System;
using System.Collections.Generic;
using Bismuth.Framework.Composite;
using Bismuth.Framework.Physics;
using Bismuth.Framework.Physics.Shapes;
using Bismuth.Framework.Scenes;
using Microsoft.Xna.Framework;
using Xunit;

namespace Bismuth.Tests
{
	public class CompositeTests
	{
		private class Counter : Node
		{
			public int Updates;

			// Skips base.Update on purpose: the tree walk must still reach the children.
			public override void Update(GameTime gameTime)
			{
				this.Updates++;
			}
		}

		[Fact]
		public void WorldValuesFollowTheParentChain()
		{
			var root = new Node { Name = "Root", Position = new Vector2(100, 50), Rotation = MathHelper.PiOver2, Scale = 2f, Opacity = 0.5f };
			var child = new Node { Name = "Child", Position = new Vector2(10, 0), Rotation = 0.25f, Opacity = 0.5f };
			root.Children.Add(child);

			Vector2 before = NodeTree.GetWorldPosition(child);
			root.UpdateWorldValues();

			Assert.Equal(100f, child.WorldPosition.X, 3);
			Assert.Equal(70f, child.WorldPosition.Y, 3);
			Assert.Equal(child.WorldPosition, before);
			Assert.Equal(MathHelper.PiOver2 + 0.25f, child.WorldRotation, 5);
			Assert.Equal(MathHelper.PiOver2 + 0.25f, NodeTree.GetWorldRotation(child), 5);
			Assert.Equal(2f, child.WorldScale);
			Assert.Equal(0.25f, child.WorldOpacity);
			Assert.Same(root, NodeTree.GetRoot(child));
		}

		[Fact]
		public void FindUpdateAndCloneWalkTheWholeTree()
		{
			var root = new Counter { Name = "A" };
			var middle = new Counter { Name = "B" };
			var leaf = new Counter { Name = "A" };
			root.Children.Add(middle);
			middle.Children.Add(leaf);

			NodeTree.Update(root, new GameTime());
			Assert.Equal(new[] { 1, 1, 1 }, new[] { root.Updates, middle.Updates, leaf.Updates });

			Assert.Same(root, NodeTree.Find(root, "A"));
			Assert.Same(leaf, NodeTree.Find(middle, "A"));
			var all = new List<INode>();
			NodeTree.FindAll(root, "A", all);
			Assert.Equal(new INode[] { root, leaf }, all);

			var copy = NodeTree.Clone(root);
			Assert.IsType<Counter>(copy);
			Assert.NotSame(middle, copy.Children[0]);
			Assert.Equal("A", copy.Children[0].Children[0].Name);
			Assert.Same(copy.Children[0], copy.Children[0].Children[0].Parent);
		}

		[Fact]
		public void SimulatorMovesBodiesInPixelsPerSecond()
		{
			var simulator = new PhysicsSimulator();
			var body = new PhysicsBody(new CircleShape(10)) { Position = new Vector2(5, 5), Velocity = new Vector2(100, 0) };
			var wall = new PhysicsBody(new CircleShape(10)) { Velocity = new Vector2(100, 0), IsFixed = true };
			simulator.Bodies.Add(body);
			simulator.Bodies.Add(wall);

			simulator.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(0.5)));

			Assert.Equal(new Vector2(55, 5), body.Position);
			Assert.Equal(new Vector2(5, 5), body.PreviousPosition);
			Assert.Equal(Vector2.Zero, wall.Position);

			body.ComputeMomentOfInertia();
			body.ApplyForceAtWorldPoint(body.Position + new Vector2(0, 10), new Vector2(5, 0));
			Assert.Equal(new Vector2(105, 0), body.Velocity);
			Assert.True(body.AngularVelocity < 0);
		}

		private class CountingScene : Scene
		{
			public int Updates;

			public override void Update(GameTime gameTime)
			{
				this.Updates++;
			}
		}

		private class TwoFrameTransition : ISceneTransition
		{
			private int _frames;
			public bool IsFinished { get { return this._frames >= 2; } }
			public void Begin(Scene currentScene, Scene nextScene) { this._frames = 0; }
			public void Update(GameTime gameTime) { this._frames++; }
			public void Draw(GameTime gameTime) { }
		}

		[Fact]
		public void NoSceneUpdatesDuringATransition()
		{
			var manager = new SceneManager();
			var first = new CountingScene();
			var second = new CountingScene();
			manager.AddScene("First", first);
			manager.AddScene("Second", second);
			manager.ChangeScene("First");
			manager.Update(new GameTime());

			manager.ChangeScene("Second", new TwoFrameTransition());
			manager.Update(new GameTime());
			manager.Update(new GameTime());
			Assert.Equal(1, first.Updates);
			Assert.Equal(0, second.Updates);

			manager.Update(new GameTime());
			Assert.Equal(1, second.Updates);
			Assert.Same(second, manager.CurrentScene);
		}
	}
}
