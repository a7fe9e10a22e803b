using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Bismuth.Framework.Physics;
using Bismuth.Framework.Composite;

namespace WarCrawlers.Actors
{
  /// <summary>
  /// Represents a world that holds Actors and their physics bodies.
  /// </summary>
  public class World
  {
    public IPhysicsSimulator PhysicsSimulator { get; set; }

    private readonly LinkedList<Actor> _actors = new LinkedList<Actor>();
    private readonly List<Actor> _addActors = new List<Actor>();
    private readonly List<Actor> _removeActors = new List<Actor>();

    /// <summary>Gets the actors in this world.</summary>
    public IEnumerable<Actor> Actors
    {
      get { return _actors; }
    }

    public void Update( GameTime gameTime )
    {
      for( var node = _actors.First; node != null; node = node.Next )
      {
        var actor = node.Value;
        NodeTree.Update( actor, gameTime );
      }
    }

    /// <summary>
    /// Schedules an Actor to be added to the World.
    /// </summary>
    /// <param name="actor"></param>
    public void Add( Actor actor )
    {
      _addActors.Add( actor );
    }

    /// <summary>
    /// Schedules an Actor to be removed from the World.
    /// </summary>
    /// <param name="actor"></param>
    public void Remove( Actor actor )
    {
      _removeActors.Add( actor );
    }

    /// <summary>
    /// Immediately adds and remove Actors scheduled with Add and Remove.
    /// </summary>
    public void AddRemoveActors()
    {
      foreach( var actor in _removeActors )
      {
        InternalRemove( actor );
      }
      _removeActors.Clear();

      foreach( var actor in _addActors )
      {
        InternalAdd( actor );
      }
      _addActors.Clear();
    }

    private void InternalAdd( Actor actor )
    {
      if( actor.World != null ) throw new InvalidOperationException( "Actor belongs to another World." );
      _actors.AddLast( actor.Node );
      actor.World = this;

      PhysicsSimulator.Bodies.Add( actor.Body );
    }

    private void InternalRemove( Actor actor )
    {
      if( actor.World != this ) return;
      _actors.Remove( actor.Node );
      actor.World = null;

      PhysicsSimulator.Bodies.Remove( actor.Body );
    }
  }
}
