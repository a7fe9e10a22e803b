/*
 * The battle scene. The constructor builds the physics, collision, world, zoom and earthquake
 * systems. LoadContent loads the map, obstacles, pause menu and victory overlay. Start moves each
 * joined crawler from the build zone into the battle. Each Update either runs the open pause menu
 * or steps the simulation: earthquake, physics, world, collisions, crawlers, particles, circuit
 * failure and the winner check, then zoom. Draw renders the map, actors and crawlers, then adds
 * the victory overlay and a blurred background behind the pause menu.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WarCrawlers.Actors;
using WarCrawlers.Actors.Projectiles;
using WarCrawlers.Audio;
using WarCrawlers.Earthquakes;
using WarCrawlers.Effects;
using WarCrawlers.Input;
using WarCrawlers.Particles;
using WarCrawlers.Physics;
using Bismuth.Framework;
using Bismuth.Framework.Audio;
using Bismuth.Framework.Animations;
using Bismuth.Framework.Composite;
using Bismuth.Framework.Particles;
using Bismuth.Framework.Physics;
using Bismuth.Framework.Primitives;
using Bismuth.Framework.Scenes;
using Bismuth.Framework.Sprites;
using Bismuth.Framework.Input;

namespace WarCrawlers.Scenes {
	public class WarZoneScene : Scene {
		public MainGame Game { get; private set; }
		public PhysicsSimulator PhysicsSimulator { get; private set; }
		public CollisionManager CollisionManager { get; private set; }
		public World World { get; private set; }
		/// <summary>
		/// Start fills Crawlers and Controllers together, so index i of one matches index i of the
		/// other, and Update pairs them by index.
		/// </summary>
		public List<WarCrawler> Crawlers = new List<WarCrawler>(); 
		public List<PlayerController> Controllers = new List<PlayerController>(); 
		public ZoomManager ZoomManager { get; private set; }
		public EarthquakeManager EarthquakeManager { get; private set; }

		public INode WarZone { get; private set; }

		private readonly List<PlayerStart> _playerStarts = new List<PlayerStart>();

		public List<PlayerStart> PlayerStarts {
			get { return _playerStarts; }
		}

		public ParticleSystemDictionary ParticleSystems { get; private set; }

		public PauseMenu PauseMenu { get; set; }

		private Blur _blur;
		private Team _winnerTeam;
		private ICue _music;
		public Animation VictoryAnimation;
		public INode Victory;
		private SpriteDrawGroup _crawlersDrawGroup = new SpriteDrawGroup();
		public Team WinnerTeam {
			get { return _winnerTeam; }
		}

		/// <summary>
		/// There is one list per team; Start indexes it with the team value minus one, so every
		/// crawler's Team must cast to 1 through 4.
		/// </summary>
		private List<WarCrawler>[] _crawlersTeams = new List<WarCrawler>[4];
		public WarZoneScene(MainGame game) {
			Game = game;
			PhysicsSimulator = new PhysicsSimulator();
			CollisionManager = new CollisionManager();
			World = new World();
			World.PhysicsSimulator = PhysicsSimulator;
			ZoomManager = new ZoomManager();
			// The world box is twice the screen size on each axis, and the collision borders use
			// the same 2560 by 1440 box.
			ZoomManager.ScreenSize = new Vector2(1280, 720);
			ZoomManager.WorldBox = new BoundingBox2(0, 0, 2560, 1440);
			ZoomManager.ActorBox = new BoundingBox2(-400.0f, 400.0f);
			ZoomManager.Reset();
			EarthquakeManager = new EarthquakeManager();
			CollisionManager.Borders = new BoundingBox2(0, 0, 2560, 1440);
			ParticleSystems = new ParticleSystemDictionary(game);
			// Every team list is created up front, so Start and UpdateCircuitFailure never meet a
			// null entry.
			for (int i = 0; i < _crawlersTeams.Length; i++)
				_crawlersTeams[i] = new List<WarCrawler>();
		}

		public override void LoadContent() {
			_blur = new Blur(Game);
			_blur.LoadContent();
			PauseMenu = Game.ContentManager.Load<PauseMenu>("Scenes/PauseMenu");
			PauseMenu.Game = Game;
			// Game is assigned before the pause menu tree is initialized.
			ActorTree.Initialize(PauseMenu);
			WarZone = Game.ContentManager.Load<INode>("Scenes/WarZones/WarZone1");
			WarZone.FindAll<PlayerStart>(PlayerStarts);
			List<INode> obstacles = new List<INode>();
			WarZone.FindAll("Obstacle", obstacles);

			// Each node named "Obstacle" is cast to CirclePrimitive, so any other node type throws
			// here. Its position is replaced by its world position, so the collision manager
			// receives world coordinates.
			foreach (CirclePrimitive obstacle in obstacles) {
				obstacle.Position = obstacle.GetWorldPosition();
			}

			CollisionManager.AddObstacles(obstacles);
			ParticleSystems.LoadForWarZone();
			Victory = Game.ContentManager.Load<INode>("Composites/Victory");
			VictoryAnimation = Game.ContentManager.Load<Animation>("Animations/Victory#Victory");
			VictoryAnimation.Bind(Victory);
		}

		/// <summary>
		/// Loops over the four build slots. PlayerStarts is indexed by slot, so the map must have a
		/// start for every slot that has joined.
		/// </summary>
		public void Start() {
			for (int  t = 0; t < 4; t++) {
				if (Game.BuildZoneScene.BuildZones[t].HasJoined) {
					WarCrawler warCrawler = Game.BuildZoneScene.Crawlers[t];
					warCrawler.Scene = this;
					warCrawler.PlayerInput = PlayerInputConfiguration.Players[t];
					// Health is reset to the configured crawler value, and the maximum is set to
					// the same value.
					warCrawler.HealthPoints = warCrawler.MaxHealthPoints = Game.Game.Crawler.HealthPoints;
					warCrawler.IsInWarZone = true;
					warCrawler.Body.Position = PlayerStarts[t].Position;
					// The spawn rotation is turned a further quarter turn to give the body's
					// heading.
					warCrawler.Body.Rotation = PlayerStarts[t].Rotation+MathHelper.PiOver2;
					// The body transform is copied onto the actor and its mount, and world values
					// are refreshed before ActorTree.Initialize, so the children start at the
					// spawn transform.
					warCrawler.Position = warCrawler.Body.Position;
					warCrawler.Mount.Rotation = warCrawler.Body.Rotation;
					warCrawler.ActivateLegSimulation();
					warCrawler.UpdateWorldValues();
					ActorTree.Initialize(warCrawler);
					ParticleEmitterTree.Bind(warCrawler, ParticleSystems);
					PhysicsSimulator.Bodies.Add(warCrawler.Body);
					CollisionManager.Bodies.Add(warCrawler.Body);
					PlayerController controller = new PlayerController();
					controller.PlayerInput = PlayerInputConfiguration.Players[t];
					controller.MovementSpeed = Game.Game.Crawler.MovementSpeed;
					controller.Crawler = warCrawler;
					controller.Rotation = warCrawler.Body.Rotation;
					ZoomManager.Actors.Add(warCrawler);
					Crawlers.Add(warCrawler);
					Controllers.Add(controller);
					_crawlersDrawGroup.Children.Add(warCrawler);
					_crawlersTeams[(int)warCrawler.Team - 1].Add(warCrawler);
					ParticleEmitterTree.Bind(warCrawler, ParticleSystems);
				}
			}
		}

		public override void Update(GameTime gameTime) {
			// Quit toggles the pause menu. Opening it requests music volume 30 and stops every
			// crawler's sound cues; closing it requests 60.
			if (PauseMenu.SceneInput.Quit.IsPressedOnce) {
				PauseMenu.ToggleOpen();
				if (PauseMenu.IsOpen) {
					SetMusicVolume(30);
					for (int i = 0; i < Crawlers.Count; i++)
					{
						ActorTree.StopCues(Crawlers[i]);
					}
				} else {
					SetMusicVolume(60);
				}
			}
			if (PauseMenu.IsOpen) {
				((INode)PauseMenu).Update(gameTime);
				PauseMenu.UpdateWorldValues();

				// The menu can close itself during its own update, so the volume is restored here
				// as well.
				if (!PauseMenu.IsOpen) {
					SetMusicVolume(60);
				}
			} else {
				EarthquakeManager.Update(gameTime);
				PhysicsSimulator.Update(gameTime);
				World.Update(gameTime);
				CollisionManager.Update(gameTime);
				for (int i = 0; i < Crawlers.Count; i++) {
					var crawler = Crawlers[i];
					var controller = Controllers[i];
					controller.Update(gameTime);
					// The body eases toward the controller's target rotation with a factor of 0.04
					// per update, so the crawler turns gradually instead of snapping.
					crawler.Body.Rotation = RotationHelper.Lerp(crawler.Body.Rotation,
						controller.Rotation, 0.04f);
					Crawlers[i].UpdateWorldValues();

					((INode)crawler).Update(gameTime);
				}
				WarZone.UpdateWorldValues();
				WarZone.Update(gameTime);

				// Projectile checks run after physics and the crawlers have moved this frame, and
				// before the world applies additions and removals.
				CheckCollision();

				World.AddRemoveActors();

				ParticleSystems.Update(gameTime);
				UpdateCircuitFailure();
				// The winner is recomputed every frame; once it is not None, the victory animation
				// plays and advances each frame.
				_winnerTeam = GetWinnerTeam();
				if (_winnerTeam != Team.None) {
					VictoryAnimation.Play();
					VictoryAnimation.Update(gameTime);
				}

				ZoomManager.Update(gameTime);
			}
		}

		/// <summary>
		/// Only projectiles without custom collision are handled. A non-bouncing projectile is
		/// destroyed and removed once it leaves the borders or sits on a fixed body. Otherwise,
		/// damage-dealing projectiles are tested against crawlers, and bouncing ones get the
		/// manager's collision response, so bouncing projectiles are never removed here.
		/// </summary>
		private void CheckCollision() {
			Projectile o;
			foreach (var actor in World.Actors) {
				o = actor as Projectile;
				if (o != null) {
					 if (!o.UseCustomCollision){
						if(!o.Bounce){
							if (!CollisionManager.Borders.Contains(actor.Body.Position)) {
								o.Destory();
								World.Remove(o);
								continue;
							}
						}
						if (!o.Bounce && CollisionManager.IsCollidingFixedBody(actor.Body.Position) != null) {
							o.Destory();
							World.Remove(o);
						} else {
							if (o.DoDamage) {
								CheckCollisionCrawler(o);
							}
							if (o.Bounce) {
								CollisionManager.DoCollision(o);
							}
						}
					}
				}
			}
		}

		private void CheckCollisionCrawler(Projectile projectile) {
			// The IsNear pass over all crawlers decides whether the sub-stepped test below runs at
			// all.
			var nearCrawler = false;
			for (int i = 0; i < Crawlers.Count; i++) {
				if (Crawlers[i].IsNear(projectile)) {
					nearCrawler = true;
				}
			}

			if (nearCrawler) {
				// The projectile's last move is split into CollisionCheckCount steps, and each
				// point is tested. Example: previous (0,0), current (30,0) and a count of 3 test
				// (10,0), (20,0) and (30,0). On a hit the body is left at the hit point; otherwise
				// it ends at its full position.
				Vector2 velocity = projectile.Body.Position
					- projectile.Body.PreviousPosition;
				float stepScale = 1.0f / projectile.CollisionCheckCount;

				for (int i = 0; i < projectile.CollisionCheckCount; i++) {
					projectile.Body.Position = projectile.Body.PreviousPosition
						+ velocity * stepScale * (i + 1);//crawler check position

					for (int j = 0; j < Crawlers.Count; j++) {
						if(Crawlers[j].Collide(projectile)){
							return;
						}
					}
				}
			}
		}

		/// <summary>
		/// When every crawler on a team has all its weapons destroyed, each of them is flagged with
		/// circuit failure. The flag is only ever set here, never cleared.
		/// </summary>
		private void UpdateCircuitFailure() {
			for (int j = 0; j < _crawlersTeams.Length; j++) {
				var isWeaponDestroyed = true;
				for (int i = 0; i < _crawlersTeams[j].Count; i++) {
					if (!_crawlersTeams[j][i].IsAllWeaponsDestroyed()) {
						isWeaponDestroyed = false;
					}
				}
				if (isWeaponDestroyed) {
					for (int i = 0; i < _crawlersTeams[j].Count; i++) {
						_crawlersTeams[j][i].HasCircuitFailure = true ;
					}
				}
			}
		}
		/// <summary>
		/// Returns the one team that still has a crawler that is not totally destroyed. It returns
		/// None when survivors span two teams or when none survive. A single surviving crawler wins
		/// for its team.
		/// </summary>
		private Team GetWinnerTeam() {
			Team m_winnerTeam = Team.None;
			for (int i = 0; i < Crawlers.Count; i++) {
				
				if (!Crawlers[i].IsTotallyDestroyed) {
					if (m_winnerTeam == Team.None) {
						m_winnerTeam = Crawlers[i].Team;
					} else if (Crawlers[i].Team != m_winnerTeam) {
						return Team.None;
					}
				}
			}
			return m_winnerTeam;
		}
		public override void Draw(GameTime gameTime) {
			Game.GraphicsDevice.Clear(Color.Black);

			// While paused, the blur's transform is folded into the resolution matrix, and drawing
			// goes to the blur until _blur.End.
			var resolutionMatrix = Game.ResolutionManager.TransformMatrix;

			if (PauseMenu.IsOpen) {
				resolutionMatrix *= _blur.TransformMatrix;
				_blur.Begin();
			}

			// The world is drawn with the zoom transform, then the earthquake shake, then
			// resolution scaling.
			Game.XnaSpriteBatch.Begin(
				SpriteSortMode.Deferred,
				null,
				null,
				null,
				null,
				null,
				ZoomManager.TransformMatrix*EarthquakeManager.Matrix*resolutionMatrix
			);

			// Draw order is the map, actors with PostDraw true, the DrawPost particles, the
			// crawlers, the remaining actors, then the other particles. Later draws appear on top.
			WarZone.UpdateWorldValues();
			SpriteTree.Draw(WarZone, Game.XnaSpriteBatch);

			foreach (Actor actor in World.Actors) {
				if (actor.PostDraw == true) {
					actor.UpdateWorldValues();
					SpriteTree.Draw(actor, Game.XnaSpriteBatch);
				}
			}

			ParticleSystems.DrawPost(Game.XnaSpriteBatch);
			_crawlersDrawGroup.UpdateWorldValues();
			SpriteTree.Draw(_crawlersDrawGroup, Game.XnaSpriteBatch);

			foreach (Actor actor in World.Actors) {
				if (actor.PostDraw == false) {
					actor.UpdateWorldValues();
					
					SpriteTree.Draw(actor, Game.XnaSpriteBatch);
				}
			}

			ParticleSystems.Draw(Game.XnaSpriteBatch);

			Game.XnaSpriteBatch.End();

			// The victory overlay uses only the resolution matrix (plus blur while paused), so it
			// neither zooms nor shakes.
			if (_winnerTeam != Team.None) {
				Game.XnaSpriteBatch.Begin(
				SpriteSortMode.Immediate,
				null,
				null,
				null,
				null,
				null,
				resolutionMatrix
				);

				Victory.UpdateWorldValues();
				SpriteTree.Draw(Victory, Game.XnaSpriteBatch);

				Game.XnaSpriteBatch.End();
			}
			
			if (PauseMenu.IsOpen) {
				_blur.End();
			}

			// The pause menu is drawn after the blur ends, so it stays sharp over the blurred
			// scene.
			if (PauseMenu.IsOpen) {
				Game.SpriteBatch.Begin(SpriteSortMode.Immediate, null, null, null, null, null, Game.ResolutionManager.TransformMatrix);

				SpriteTree.Draw(PauseMenu, Game.XnaSpriteBatch);

				Game.SpriteBatch.End();
			}
		}

		public void StopMusic() {
			if (_music != null) {
				_music.Stop();
			}
		}

		/// <summary>
		/// Music starts only when enabled in the configuration; StopMusic's null check covers a cue
		/// that was never created.
		/// </summary>
		public void PlayMusic() {
			if (Game.Configuration.Audio.IsMusicEnabled) {
				_music = MainGame.SoundManager.GetCue(MusicNames.BattleDrop);
				SetMusicVolume(60);
				_music.Play();
			}
		}

		public void SetMusicVolume(float value) {
		}
	}
}
