using System.Linq;
using Microsoft.Xna.Framework;
using Mortis.src;
using Mortis.src.GameStates;
using XNAUtils.screens;
using XNAUtils.screens.management;
using Xunit;

namespace Mortis.Tests
{
    public class JobTests
    {
        [Fact]
        public void StartShowsTheLoadingScreenThenTheFirstLevel()
        {
            using (MortisGame game = GameRun.Start())
            {
                ScreenManager screens = game.Components.OfType<ScreenManager>().Single();
                Assert.IsType<LoadingScreen>(screens.GetScreens().Single());

                for (int i = 0; i < 60; i++)
                    game.RunOneFrame();

                MortisLevel level = GameRun.Level(game);
                Assert.Same(level, screens.GetScreens().Single());
                Assert.Equal(2, level.Platforms.Count);
                Assert.NotNull(level.player.Texture);
                Assert.NotNull(level.door.Texture);
                Assert.True(level.ObjectRegister.ContainsKey("cat") && level.ObjectRegister.ContainsKey("fish"));
            }
        }

        [Fact]
        public void PlayerFallsUnderGravityAndStopsOnThePlatform()
        {
            using (MortisGame game = GameRun.Start())
            {
                Player player = GameRun.Level(game).player;
                player.Position = new Vector2(150, 600);

                GameRun.Step(game, 60);

                Assert.InRange(player.BoundingRectangle.Bottom, 997, 1000);
                Assert.Equal(0, player.Velocity.Y);
            }
        }

        [Fact]
        public void APlayerLandingInTheGapOrAgainstTheCatComesClearNearby()
        {
            using (MortisGame game = GameRun.Start())
            {
                MortisLevel level = GameRun.Level(game);
                Player player = level.player;
                Rectangle cat = GameRun.Get<InteractiveMortisObject>(level, "cat").BoundingRectangle;
                int height = player.BoundingRectangle.Height;

                player.Position = new Vector2(cat.Left - 70, 1005 - height);    // between the ledge and the cat
                GameRun.Step(game, 5);
                Assert.Null(level.CollisionChecker.CheckCollision(player));
                Assert.InRange(player.BoundingRectangle.X, cat.Left - 120, cat.Right);

                player.Position = new Vector2(cat.Right - 10, 1005 - height);   // against the cat
                GameRun.Step(game, 5);
                Assert.Null(level.CollisionChecker.CheckCollision(player));
                Assert.InRange(player.BoundingRectangle.X, cat.Right, cat.Right + 20);
            }
        }

        [Fact]
        public void TakingLifeFeedsTheFlockAndGivingItBackRevives()
        {
            using (MortisGame game = GameRun.Start())
            {
                MortisLevel level = GameRun.Level(game);
                Player player = level.player;
                InteractiveMortisObject flower = GameRun.Get<InteractiveMortisObject>(level, "flower");
                InteractiveMortisObject fish = GameRun.Get<InteractiveMortisObject>(level, "fish");
                GameRun.Step(game, 30);

                Assert.False(fish.giveLifeTo());
                Assert.True(flower.takeLifeFrom());
                Assert.False(flower.IsAlive);
                Assert.Equal(1, player.GetLifeForce());
                Assert.Equal(1, player.Flock.LifeNumber);

                Assert.False(fish.giveLifeTo());
                player.Position = new Vector2(1350, 870);
                GameRun.Step(game, 30);
                Assert.True(fish.giveLifeTo());
                Assert.True(fish.IsAlive);
                Assert.Equal(0, player.GetLifeForce());
            }
        }

        [Fact]
        public void TwoLivesTakenAtOneSpotFlyApartAndBothGoWhenGivenBack()
        {
            using (MortisGame game = GameRun.Start())
            {
                Player player = GameRun.Level(game).player;
                Vector2 spot = player.BoundingRectangle.Center.ToVector2();
                player.TakeLife(spot);
                player.TakeLife(spot);
                GameRun.Step(game, 60);

                Assert.All(player.Flock.Boids, b => Assert.False(float.IsNaN(b.Velocity.X)));
                Assert.NotEqual(player.Flock.Boids[0].Position, player.Flock.Boids[1].Position);

                Assert.True(player.tryGiveLife(new Vector2(150, 900)));
                Assert.True(player.tryGiveLife(new Vector2(150, 900)));
                GameRun.Step(game, 600);
                Assert.Equal(0, player.Flock.LifeNumber);
            }
        }

        [Fact]
        public void OneClickOnTheNurseStandingOnThePatientTakesOneLife()
        {
            using (MortisGame game = GameRun.Start())
            {
                game.LevelManager.LoadLevel(4);
                MortisLevel level = GameRun.Level(game);
                InteractiveMortisObject patient = GameRun.Get<InteractiveMortisObject>(level, "patient");
                InteractiveMortisObject nurse = GameRun.Get<InteractiveMortisObject>(level, "nurse");
                patient.IsAlive = true;
                level.player.Position = new Vector2(1100, 850);
                GameRun.Step(game, 700);

                GameRun.Click(game, Rectangle.Intersect(patient.BoundingRectangle, nurse.BoundingRectangle).Center.ToVector2());

                Assert.True(patient.IsAlive);
                Assert.False(nurse.IsAlive);
                Assert.Equal(1, level.player.GetLifeForce());
            }
        }

        [Fact]
        public void BehavioursMoveTheCatToTheFishWhichIsEatenOnceAndOpenTheDoor()
        {
            using (MortisGame game = GameRun.Start())
            {
                MortisLevel level = GameRun.Level(game);
                InteractiveMortisObject cat = GameRun.Get<InteractiveMortisObject>(level, "cat");
                InteractiveMortisObject fish = GameRun.Get<InteractiveMortisObject>(level, "fish");
                int catX = cat.BoundingRectangle.X;
                GameRun.Step(game, 30);
                Assert.Equal(catX, cat.BoundingRectangle.X);
                Assert.False(level.door.IsOpen());

                fish.IsAlive = true;
                GameRun.Step(game, 300);

                Assert.True(cat.BoundingRectangle.X > catX + 100);
                Assert.False(fish.IsAlive);
                Assert.True(level.door.IsOpen());

                fish.IsAlive = true;
                GameRun.Step(game, 30);
                Assert.True(fish.IsAlive);
            }
        }

        [Fact]
        public void MushroomsRegrowWhileOneLivesAndTheDoorOpensOnlyWhileAllAreDead()
        {
            using (MortisGame game = GameRun.Start())
            {
                game.LevelManager.LoadLevel(3);
                MortisLevel level = GameRun.Level(game);
                InteractiveMortisObject first = GameRun.Get<InteractiveMortisObject>(level, "mushroom1");
                InteractiveMortisObject second = GameRun.Get<InteractiveMortisObject>(level, "mushroom2");

                second.IsAlive = false;
                GameRun.Step(game, 2);
                Assert.True(second.IsAlive);
                Assert.False(level.door.IsOpen());

                first.IsAlive = false;
                second.IsAlive = false;
                GameRun.Step(game, 2);
                Assert.False(second.IsAlive);
                Assert.True(level.door.IsOpen());

                first.IsAlive = true;
                GameRun.Step(game, 2);
                Assert.False(level.door.IsOpen());
            }
        }

        [Fact]
        public void TheOpenDoorLoadsTheNextLevelWrappingToTheFirstAndDeathReloads()
        {
            using (MortisGame game = GameRun.Start())
            {
                string[] firstObjects = { "flower", "kid", "fisherman", "mushroom1", "patient", "flower" };
                foreach (string key in firstObjects.Skip(1))
                {
                    MortisLevel level = GameRun.Level(game);
                    // Some doors close while an object lives.
                    foreach (InteractiveMortisObject obj in level.Objects)
                        obj.IsAlive = false;
                    level.door.Open();
                    level.player.Position = level.door.Position;
                    GameRun.Step(game, 1);
                    Assert.NotSame(level, GameRun.Level(game));
                    Assert.True(GameRun.Level(game).ObjectRegister.ContainsKey(key));
                }

                MortisLevel first = GameRun.Level(game);
                first.player.Position = new Vector2(150, 3000);
                GameRun.Step(game, 1);
                Assert.NotSame(first, GameRun.Level(game));
                Assert.True(GameRun.Level(game).ObjectRegister.ContainsKey("flower"));
            }
        }
    }
}
