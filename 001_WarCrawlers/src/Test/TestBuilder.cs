/*
 * Test helper that builds crawlers and modules directly, without the builder menus. CreateCrawler
 * takes a player's build zone crawler into play, and LoadLastPreset does this for all four
 * players. It then fits weapons from each player's saved preset file. CreateModule loads a
 * composite and wires it to the war zone world and game before applying settings. BuildIronDome
 * and BuildPixiDonut place eight modules in a ring around a crawler.
 */
using System.IO;
using Bismuth.Framework;
using Bismuth.Framework.Composite;
using Bismuth.Framework.Xml;
using Microsoft.Xna.Framework;
using WarCrawlers.Actors;
using WarCrawlers.Settings;

namespace WarCrawlers.Test
{
  public class TestBuilder
  {
    private ModuleFactories _factories;

    public MainGame Game { get; private set; }

    public TestBuilder( MainGame game )
    {
      Game = game;
      _factories = new ModuleFactories( game );
    }

    public void LoadLastPreset()
    {
      var crawlers = new WarCrawler[4];
      crawlers[0] = CreateCrawler( 0, Team.A );
      crawlers[1] = CreateCrawler( 1, Team.B );
      crawlers[2] = CreateCrawler( 2, Team.C );
      crawlers[3] = CreateCrawler( 3, Team.D );

      var serializer = new XmlSerializer<WarCrawlerPreset[]>();

      for( int i = 0; i < 4; i++ )
      {
        // For i = 0 this reads "Saves\Player1", with the separator fixed for the platform.
        var path = FileHelper.CleanPath( "Saves\\Player" + ( i + 1 ) );
        if( File.Exists( path ) )
        {
          var presets = serializer.Load( path );
          // Only the second preset in the file is used, so the array needs at least two entries.
          if( presets[1] != null )
          {
            var crawler = crawlers[i];
            for( int j = 0; j < presets[1].Weapons.Count; j++ )
            {
              var weaponPreset = presets[1].Weapons[j];
              var module = _factories[weaponPreset.Type].Create();
              module.ActionIndex = weaponPreset.ActionIndex;
              module.Rotation = weaponPreset.Rotation;
              // The preset's Position is an offset from the crawler's world position.
              crawler.Attach( module, NodeTree.GetWorldPosition( crawler ) + weaponPreset.Position );
            }
          }
        }
      }
    }

    public WarCrawler CreateCrawler( int playerIndex, Team team )
    {
      var buildZone = Game.BuildZoneScene.BuildZones[playerIndex];
      buildZone.HasJoined = true;
      // Removing the crawler from the gate's player start, then showing it and setting its team,
      // makes it ready to play.
      buildZone.Gate.PlayerStart.Children.Remove( buildZone.Crawler );
      buildZone.Crawler.IsVisible = true;
      buildZone.Crawler.Team = team;
      return buildZone.Crawler;
    }

    public Module CreateModule( string composite, ModuleSettings settings, int actionIndex )
    {
      var module = Game.ContentManager.Load<Module>( composite, true );
      module.ActionIndex = actionIndex;
      module.World = Game.WarZoneScene.World;
      module.Game = Game;
      // Content is loaded after World and Game are set and before Setup applies the settings.
      module.LoadContent( Game.ContentManager );
      module.Setup( settings );
      return module;
    }

    public void Attach( WarCrawler crawler, Module module, Vector2 position, float rotationDegrees )
    {
      module.Rotation = MathHelper.ToRadians( rotationDegrees );
      crawler.Attach( module, NodeTree.GetWorldPosition( crawler ) + position );
    }

    public void BuildIronDome( WarCrawler crawler )
    {
      for( int i = 0; i < 8; i++ )
      {
        var settings = new ModuleSettings { HealthPoints = float.MaxValue };
        var module = CreateModule( "Composites/Weapons/Armor", settings, 0 );
        // Armor sits every 45° at radius 80. For i = 2 it is at 90° and rotated 180°.
        Attach( crawler, module, new Polar2( 80f, MathHelper.ToRadians( 45f ) * i ).ToVector2(), i * 45 + 90 );
      }
    }

    public void BuildPixiDonut( WarCrawler crawler )
    {
      for( int i = 0; i < 8; i++ )
      {
        var module = CreateModule( "Composites/Weapons/PixiGun", Game.Weapons.PixiGun, 1 );
        Attach( crawler, module, new Polar2( 40f, MathHelper.ToRadians( 45f ) * i ).ToVector2(), 0f );
      }
    }
  }
}
