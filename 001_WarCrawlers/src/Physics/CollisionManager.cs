/*
 * Resolves collisions for circle bodies only. Moving bodies live in Bodies; fixed obstacles are
 * built from CirclePrimitive nodes. Update first separates overlapping moving pairs and exchanges
 * their velocities along the contact normal. It then pushes moving bodies out of fixed ones, and
 * last keeps every moving body inside Borders. DoCollision(Actor) runs only the fixed-body and
 * border steps for one actor and reports each hit through its Collision method. Every shape
 * involved must be a CircleShape, or the casts throw.
 */
using System.Collections.Generic;
using Bismuth.Framework;
using Bismuth.Framework.Composite;
using Bismuth.Framework.Physics;
using Bismuth.Framework.Physics.Shapes;
using Bismuth.Framework.Primitives;
using Microsoft.Xna.Framework;
using WarCrawlers.Actors;
using WarCrawlers.Scenes;

namespace WarCrawlers.Physics
{
    public class CollisionManager
    {
        private readonly List<PhysicsBody> _fixedBodies = new List<PhysicsBody>();
        private readonly List<PhysicsBody> _bodies = new List<PhysicsBody>();

        public List<PhysicsBody> FixedBodies { get { return _fixedBodies; } }
        public List<PhysicsBody> Bodies { get { return _bodies; } }

        /// <summary>
        /// Extra gap added when overlapping pairs are separated, so they end up Tolerance apart
        /// instead of exactly touching.
        /// </summary>
        private float _tolerance = 0.5f;

        public float Tolerance
        {
            get { return _tolerance; }
            set { _tolerance = value; }
        }

        public BoundingBox2 Borders { get; set; }

        public void AddObstacles(IEnumerable<INode> obstacles)
        {
            foreach (var obsacle in obstacles)
            {
                var circlePrimitive = obsacle as CirclePrimitive;
                if (circlePrimitive != null)
                {
                    var body = new PhysicsBody(new CircleShape(circlePrimitive.Radius));
                    // Only CirclePrimitive nodes become obstacles, and other nodes are skipped.
                    // Each obstacle's position is taken from the primitive's Position.
                    body.Position = body.PreviousPosition = circlePrimitive.Position;
                    body.IsFixed = true;
                    // The fixed branch of DoCollision reads only the moving body's elasticity, so
                    // this value does not affect that bounce.
                    body.Elasticity = 0.5f;
                    body.Mass = 1;
                    _fixedBodies.Add(body);
                }
            }
        }

        public void Update(GameTime gameTime)
        {
            // Loops over ordered pairs, so each unordered pair is resolved twice per update, once
            // from each side. A body is never paired with itself.
            for (int i = 0; i < _bodies.Count; i++)
            {
                for (int j = 0; j < _bodies.Count; j++)
                {
                    if (_bodies[i] != _bodies[j])
                        DoCollision(_bodies[i], (CircleShape) _bodies[i].Shape, _bodies[j], (CircleShape) _bodies[j].Shape);
                }
            }

            for (int i = 0; i < _bodies.Count; i++)
            {
                for (int j = 0; j < _fixedBodies.Count; j++)
                {
                    DoCollision(_bodies[i], (CircleShape) _bodies[i].Shape, _fixedBodies[j], (CircleShape) _fixedBodies[j].Shape);
                }
            }

            for (int i = 0; i < _bodies.Count; i++)
            {
                DoCollisions(_bodies[i]);
            }
        }

        /// <summary>
        /// Checks one actor against fixed bodies and borders only. Collision is called once for
        /// each fixed body it overlaps, and once more if any border was crossed.
        /// </summary>
        public void DoCollision(Actor actor)
        {
            var body = actor.Body;

            for (int j = 0; j < _fixedBodies.Count; j++)
            {
                if (DoCollision(body, (CircleShape) body.Shape, _fixedBodies[j], (CircleShape) _fixedBodies[j].Shape))
                {
                    actor.Collision();
                }
            }

            if (DoCollisions(body))
                actor.Collision();
        }

        public bool DoCollision(PhysicsBody bodyA, CircleShape circleA, PhysicsBody bodyB, CircleShape circleB)
        {
            var radii = circleA.Radius + circleB.Radius;
            var ab = bodyB.Position - bodyA.Position;
            // Strict overlap test on squared distance, so touching circles are left alone.
            if (ab.LengthSquared() < radii * radii)
            {
                if (bodyB.IsFixed)
                {
                    // Pushes A out along the line from B's centre to a distance of radii +
                    // Tolerance. For example, radii 10, distance 8 and tolerance 0.5 put A 10.5
                    // from B.
                    var scale = (radii + Tolerance) / ab.Length();

                    bodyA.Position = bodyB.Position - scale * ab;

                    ab = bodyB.Position - bodyA.Position;

                    // Splits A's velocity into its part along the contact normal. That part
                    // becomes -Elasticity times itself and the tangent part is kept, so elasticity
                    // 1 reflects it and 0 removes it.
                    Vector2 velocity = Vector2.Dot(bodyA.Velocity, ab) / ab.LengthSquared() * ab;
                    Vector2 reaction = velocity * -bodyA.Elasticity;
                    bodyA.Velocity += reaction - velocity;
                }
                else
                {
                    // Both bodies move half each about their midpoint, so they end radii +
                    // Tolerance apart.
                    var scale = (radii + Tolerance)/ab.Length() * 0.5f;
                    var pos = (bodyA.Position + bodyB.Position) * 0.5f;

                    bodyA.Position = pos - scale * ab;
                    bodyB.Position = pos + scale * ab;

                    ab = bodyB.Position - bodyA.Position;

                    Vector2 velocityA = Vector2.Dot(bodyA.Velocity, ab) / ab.LengthSquared() * ab;
                    Vector2 velocityB = Vector2.Dot(bodyB.Velocity, ab) / ab.LengthSquared() * ab;

                    float massSum = bodyA.Mass + bodyB.Mass;

                    // One-dimensional exchange along the normal. With equal masses and B's
                    // elasticity at 1, A takes B's normal velocity; with elasticity 0, each takes
                    // the average. reactionA uses B's elasticity and reactionB uses A's.
                    Vector2 reactionA = velocityA * ((bodyA.Mass - bodyB.Mass * bodyB.Elasticity) / massSum) + velocityB * ((bodyB.Mass + bodyB.Mass * bodyB.Elasticity) / massSum);
                    Vector2 reactionB = velocityB * ((bodyB.Mass - bodyA.Mass * bodyA.Elasticity) / massSum) + velocityA * ((bodyA.Mass + bodyA.Mass * bodyA.Elasticity) / massSum);

                    bodyA.Velocity += reactionA - velocityA;
                    bodyB.Velocity += reactionB - velocityB;

                }

                // Returns true for any overlap, even when the bodies are already moving apart.
                return true;
            }
            return false;
        }

        public bool DoCollisions(PhysicsBody body)
        {
            bool hit = false;

            CircleShape circle = (CircleShape) body.Shape;

            // Each side is checked on its own, so a body in a corner gets both axes corrected in
            // one call. The body is placed one radius inside the border, and that velocity
            // component is reflected and scaled by its Elasticity.
            if (body.Position.X - circle.Radius < Borders.Min.X)
            {
                body.Position.X = Borders.Min.X + circle.Radius;
                body.Velocity.X = -body.Velocity.X*body.Elasticity;
                hit = true;
            }

            if (body.Position.Y - circle.Radius < Borders.Min.Y)
            {
                body.Position.Y = Borders.Min.Y + circle.Radius;
                body.Velocity.Y = -body.Velocity.Y*body.Elasticity;
                hit = true;
            }

            if (body.Position.X + circle.Radius > Borders.Max.X)
            {
                body.Position.X = Borders.Max.X - circle.Radius;
                body.Velocity.X = -body.Velocity.X * body.Elasticity;
                hit = true;
            }

            if (body.Position.Y + circle.Radius > Borders.Max.Y)
            {
                body.Position.Y = Borders.Max.Y - circle.Radius;
                body.Velocity.Y = -body.Velocity.Y * body.Elasticity;
                hit = true;
            }

            return hit;
        }

        public PhysicsBody IsCollidingFixedBody(Vector2 p)
        {
            // Returns the first fixed body, in list order, whose circle strictly contains the
            // point, or null if there is none.
            for (int i = 0; i < _fixedBodies.Count; i++)
            {
                if (IsColliding(p, _fixedBodies[i]))
                    return _fixedBodies[i];
            }
            return null;
        }
        

        public PhysicsBody IsCollidingBody(Vector2 p)
        {
            for (int i = 0; i < _bodies.Count; i++)
            {
                if (IsColliding(p, _bodies[i]))
                    return _bodies[i];
            }
            return null;
        }

        public bool IsColliding(Vector2 p, PhysicsBody b)
        {
            // The body's shape must be a CircleShape. Points exactly on the edge do not count as
            // colliding.
            CircleShape circle = (CircleShape)b.Shape;
            return Vector2.DistanceSquared(b.Position, p) < circle.Radius * circle.Radius;
        }
    }
}
