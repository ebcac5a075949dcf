/*
 * Spawns, moves and draws short-lived glowing squares. addParticle fires each particle in a random
 * direction. Update fades, grows, moves and slows every particle, and drops those that have faded
 * out or fallen far behind the pig. Draw turns the survivors into flat quads in the XY plane and
 * renders them in one additive draw call with the game camera's matrices. Particles are changed in
 * place inside the list, so Update has to run each frame for them to change between Draws.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace PigsCantFly
{
    public class ParticleManager
    {
        /// <summary>
        /// Live particles in spawn order. Update walks this list backwards so that RemoveAt does
        /// not skip the element after a removed one.
        /// </summary>
        List<Particle> particles = new List<Particle>();
        /// <summary>
        /// Reused vertex scratch buffer with six vertices per particle. It only ever grows, so
        /// after a burst it stays at its largest size.
        /// </summary>
        VertexPositionColorTexture[] verts;
        BasicEffect effect;

        public ParticleManager()
        {
            effect = new BasicEffect(Game1.game.GraphicsDevice);
        }
        
        public void addParticle(Vector3 pos, Color col, float maxSize)
        {
            Particle p = new Particle();
            p.position = pos;
            p.color = col;
            p.maxScale = maxSize;
            p.velocity = Vector3.Zero;
            // Each component is 0..99 * 0.01 - 0.5, which is -0.5 to 0.49. Once normalized, this
            // gives a random direction.
            p.velocity.X = (Game1.random.Next(100) * 0.01f - 0.5f);
            p.velocity.Y = (Game1.random.Next(100) * 0.01f - 0.5f);
            p.velocity.Z = (Game1.random.Next(100) * 0.01f - 0.5f);
            p.velocity.Normalize();
            // Speed is maxSize times 0.5 to 0.99, plus 25. For example, maxSize 10 with Next(50) =
            // 20 gives 10 * 0.7 + 25 = 32. Update multiplies this by four per second, so the
            // particle starts at 128 units per second.
            p.velocity *= maxSize * (Game1.random.Next(50) * 0.01f + 0.5f) + 25;
            particles.Add(p);
        }

        public void Update(TimeSpan time)
        {
            float mod = (float)time.TotalSeconds * 4;
            for (int c = particles.Count - 1; c >= 0; c--)
            {
                // Alpha lost this update on a 0..255 scale. At 1/60 s this is 4.25, truncated to
                // 4, so a fully opaque particle lasts about 64 frames.
                byte fade = (byte)(time.TotalSeconds * 255);
                // The comparison comes before the subtraction so that the byte alpha cannot wrap
                // around below zero.
                if (particles[c].color.A <= fade)
                {
                    particles.RemoveAt(c);
                    continue;
                }
                particles[c].color.A -= fade;
                // Size grows by maxScale every quarter second and has no cap until the particle
                // fades out.
                particles[c].scale += particles[c].maxScale * mod;

                Vector3 p = particles[c].position;
                p.X += particles[c].velocity.X * mod;
                p.Y += particles[c].velocity.Y * mod;
                p.Z += particles[c].velocity.Z * mod;
                // Particles more than 2000 units behind the pig on X are removed whatever their
                // alpha.
                if (p.X <= Game1.game.pig.position.X - 2000)
                {
                    particles.RemoveAt(c);
                    continue;
                }
                // Depth is pinned to 1 after the move, so the Z velocity never changes where the
                // particle is drawn.
                p.Z = 1; 
                particles[c].position = p;

                Vector3 v = particles[c].velocity;
                // Velocity keeps 97% of itself on each update. After 60 updates it is about 0.16
                // of its starting value.
                v.X *= 0.97f;
                v.Y *= 0.97f;
                v.Z *= 0.97f;
                particles[c].velocity = v;
            }
        }

        public void Draw()
        {
            if (particles.Count == 0) return;

            if (verts == null || verts.Length < particles.Count * 6)
                verts = new VertexPositionColorTexture[particles.Count * 6];

            for (int c = 0; c < particles.Count; c++)
            {
                int start = c * 6;

                verts[start].Color = Color.White;
                for (int d = 0; d < 6; d++)
                {
                    verts[start + d].Color = particles[c].color;
                    // Colour channels are multiplied by alpha because additive blending would
                    // otherwise add full brightness regardless of fade. For example, R 200 at A
                    // 128 becomes 100.
                    verts[start + d].Color.R = (byte)((verts[start + d].Color.R * verts[start + d].Color.A) / 255f);
                    verts[start + d].Color.G = (byte)((verts[start + d].Color.G * verts[start + d].Color.A) / 255f);
                    verts[start + d].Color.B = (byte)((verts[start + d].Color.B * verts[start + d].Color.A) / 255f);
                    verts[start + d].Position = particles[c].position;
                }

                // Corners are offset by scale. Vertices 0, 1, 2 are bottom-left, top-left,
                // top-right, and vertices 3, 4, 5 are bottom-left, top-right, bottom-right, which
                // makes a square of side 2 * scale.
                verts[start + 2].Position.X += particles[c].scale;
                verts[start + 2].Position.Y += particles[c].scale;
                verts[start + 1].Position.X -= particles[c].scale;
                verts[start + 1].Position.Y += particles[c].scale;
                verts[start + 0].Position.X -= particles[c].scale;
                verts[start + 0].Position.Y -= particles[c].scale;

                verts[start + 5].Position.X += particles[c].scale;
                verts[start + 5].Position.Y -= particles[c].scale;
                verts[start + 4].Position.X += particles[c].scale;
                verts[start + 4].Position.Y += particles[c].scale;
                verts[start + 3].Position.X -= particles[c].scale;
                verts[start + 3].Position.Y -= particles[c].scale;
            }

            effect.World = Matrix.Identity;
            effect.View = Game1.game.camera.View;
            effect.Projection = Game1.game.camera.Projection;
            effect.VertexColorEnabled = true;
            effect.TextureEnabled = false;
            effect.CurrentTechnique.Passes[0].Apply();

            // The additive blend state is left set after this draw.
            Game1.game.GraphicsDevice.BlendState = BlendState.Additive;
            Game1.game.GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleList, verts, 0, particles.Count * 2);
        }
    }
}
