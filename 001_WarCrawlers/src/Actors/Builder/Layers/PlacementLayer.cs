/*
 * Draws a half-transparent turquoise circle for every collision circle found in each module of the
 * assigned crawler.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Bismuth.Framework.Composite;
using Bismuth.Framework.Primitives;

namespace WarCrawlers.Actors.Builder.Layers {
	public class PlacementLayer : Node, IPrimitive {
		public WarCrawler Crawler { get; set; }

		private List<CirclePrimitive> _collisionZones = new List<CirclePrimitive>();
		public void Draw(PrimitiveBatch primitiveBatch) {
			var brush = new PrimitiveBrush {
				BorderColor = Color.Transparent,
				FillColor = Color.Turquoise * 0.5f,
				BorderThickness = 0.0f
			};

			foreach (var module in Crawler.Modules) {
				// One list is reused across modules and frames, so nothing is allocated while
				// drawing; clearing it per module keeps each circle from being drawn twice.
				_collisionZones.Clear();
				module.FindAll(_collisionZones);
				for (int i = 0; i < _collisionZones.Count; i++) {
					var radius = _collisionZones[i].Radius;
					// The world position is used, so each circle follows its module's placement on
					// the crawler.
					var position = _collisionZones[i].WorldPosition;
					primitiveBatch.DrawCircle(position, radius, brush);
				}
			}
		}
	}
}
