/*
 * Plain data holder for one particle's color, position, scale, maximum scale and velocity.
 */
using Microsoft.Xna.Framework;

namespace PigsCantFly
{
	public class Particle
	{
		public Color color;
		public Vector3 position;
		public float scale;
		public float maxScale;
		public Vector3 velocity;
	}
}
