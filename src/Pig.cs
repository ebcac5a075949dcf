/*
 * Simulates and draws the player's pig. Update reads gamepad and keyboard input, finds the ground
 * segment under the pig in the current level, and resolves landings and slides. It then drains or
 * refills the time meter, moves the pig and advances the run and fly animations. Draw blends those
 * two animations by how airborne the pig is, renders the model, streamers and magnet glow, and
 * fades hint texts in and out. Boost, glide and magnet are gated by cooldown fields and by
 * Unlockables.unlocked, so Unlockables.Initialize must have run before any of them is triggered.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using CpuSkinningDataTypes;

namespace PigsCantFly
{
	public class Pig
	{
		public Vector3 position;
		/// <summary>
		/// Set at the end of each Update to position raised by 50 on Y.
		/// </summary>
		public Vector3 center;
		/// <summary>
		/// Sizes the glow quad and is the base of magnetStrength and starRadius.
		/// </summary>
		public float radius;
		float slideSpeed = 50;
		Texture2D texture;
		Texture2D magnetglow;

		CpuSkinnedModel model;
		public Vector3 velocity;

		VertexPositionTexture[] verts;
		BasicEffect basicEffect;

		/// <summary>
		/// Index of the ground segment found last frame; the next search starts 10 segments before
		/// it.
		/// </summary>
		public int lastSegment;
		/// <summary>
		/// Time meter: rises in the air, falls on the ground, and is clamped to maxTime every
		/// Update.
		/// </summary>
		public float timeAvailable = 20;
		public float maxTime = 20;
		/// <summary>
		/// Applied per second on the ground, halved while scoreMultiplier exceeds 1, so one second
		/// of ground costs 1 or 0.5.
		/// </summary>
		float groundTimeRate = -1.0f;
		float airTimeRate = 0.25f;
		public float timeInAir;

		bool wasOnGround;

		/// <summary>
		/// The rainbow streamer is drawn only when scoreMultiplier exceeds this, i.e. from 5
		/// upward.
		/// </summary>
		int minRainbowMult = 4;

		/// <summary>
		/// Upward speed given by the next shoulder tap; shrinks 15% per tap and resets to
		/// flapDefaultStrength on every ground frame.
		/// </summary>
		float flapStrength = 200;
		float flapDefaultStrength = 200;

		/// <summary>
		/// Cooldowns in seconds, decremented every Update; an ability fires only once its value is
		/// zero or below.
		/// </summary>
		public float boostRecharge = 0;
		public float glideRecharge = 0;
		public float magnetRecharge = 0;
		public float glideTime = 0;
		public float magnetTime = 0;

		SkinningData skinningData;
		AnimationPlayer animRun;
		AnimationPlayer animFly;
		AnimationClip run;
		AnimationClip fly;

		/// <summary>
		/// The jump hint in Draw shows only while this is below 3.
		/// </summary>
		public int islandCount;

		public int scoreMultiplier = 1;

		public bool showDiveHelp = false;

		/// <summary>
		/// Seconds left to show the flap hint; set to 4 only once, the first time the pig is
		/// airborne past X 17000.
		/// </summary>
		public float flapHelpTimer = 0;
		bool canShowFlapHelp = true;

		GamePadState lastState;

		Streamer streamer;
		Streamer streamer2;
		Streamer streamer3;
		Streamer streamerRainbow;

		public float minHeight;
		public int starCount = 0;
		public float score = 0;
		public float lastX;
		bool onGround;

		/// <summary>
		/// Seconds left of green particle emission after a perfect slide; nextParticle spaces
		/// bursts 0.1 s apart.
		/// </summary>
		float particleSpawner;
		float nextParticle;

		Vector3 oldAccel;

		/// <summary>
		/// Smoothed angle of the velocity, updated in Draw and used to tilt the model.
		/// </summary>
		float rotation;

		bool glideOn;
		bool magnetOn;
		float magnetStrength;
		public float starRadius;

		/// <summary>
		/// 0 means the pure run pose and 1 the pure fly pose; moves 3 per second toward 1 in the
		/// air and toward 0 on the ground.
		/// </summary>
		float animTransition;
		Matrix[] blendedBones;

		Vector3 lastPosition;

		/// <summary>
		/// Opacities of the four hint texts, each clamped to 0..1 in Draw.
		/// </summary>
		float warningAlpha;
		float diveAlpha;
		float flapAlpha;
		float jumpAlpha;
		
		public Pig()
		{
			position = new Vector3(150, 100, 0);

			radius = 250;
			// Quad corners at plus or minus r (about 176.75), ordered so two triangles of a strip
			// cover the square and the texture maps upright.
			verts = new VertexPositionTexture[4];
			float r = radius * 0.707f;
			verts[0] = new VertexPositionTexture(new Vector3(r, -r, 0), new Vector2(1, 1));
			verts[1] = new VertexPositionTexture(new Vector3(-r, -r, 0), new Vector2(0, 1));
			verts[2] = new VertexPositionTexture(new Vector3(r, r, 0), new Vector2(1, 0));
			verts[3] = new VertexPositionTexture(new Vector3(-r, r, 0), new Vector2(0, 0));

			// Content and the graphics device come from Game1.game, so the game must be
			// constructed and loaded before any Pig.
			basicEffect = new BasicEffect(Game1.game.GraphicsDevice);
			basicEffect.TextureEnabled = true;
			texture = Game1.game.Content.Load<Texture2D>("pig_texture");
			magnetglow = Game1.game.Content.Load<Texture2D>("magnetGlow");
			basicEffect.Texture = texture;
			

			lastX = position.X;
			
			model = Game1.game.Content.Load<CpuSkinnedModel>("pig_model");
			skinningData = model.SkinningData;
			animRun = new AnimationPlayer(skinningData);
			animFly = new AnimationPlayer(skinningData);
			run = skinningData.AnimationClips["run"];
			fly = skinningData.AnimationClips["fly"];
			
			animRun.StartClip(run);
			animFly.StartClip(fly);

			// One slot per skinned bone; blendAnims overwrites every slot each Draw.
			blendedBones = new Matrix[animFly.GetSkinTransforms().Length];
			for (int i = 0; i < blendedBones.Length; i++)
			{
				blendedBones[i] = Matrix.Identity;
			}

			streamer = new Streamer("streamer", position, Vector3.Zero, 50, 50, Color.Pink);
			streamer2 = new Streamer("streamer", position, Vector3.Zero, 50, 50, Color.Pink);
			streamer3 = new Streamer("streamer", position, Vector3.Zero, 50, 50, Color.Pink);
			streamerRainbow = new Streamer("rainbow", position, Vector3.Zero, 100, 50, Color.White);
		}

		/// <summary>
		/// Edge-detects a fresh RightShoulder press against Game1.game.lastState, not this class's
		/// lastState. Three taps in one flight add 200, 170 and 144.5.
		/// </summary>
		public void updateShakeFlap()
		{
			if (GamePad.GetState(Game1.game.playerIndex).IsButtonDown(Buttons.RightShoulder) && Game1.game.lastState.IsButtonUp(Buttons.RightShoulder))
			{ 
				velocity.Y += flapStrength;
				flapStrength *= 0.85f;
			}
		}

		public void Update(GameTime gameTime)
		{
			// Added to velocity.Y once per Update, not scaled by elapsed time.
			float gravity = -33;

			// Diving (A or Space) makes gravity -115.5 and, while airborne, cuts upward speed by
			// 20% each Update.
			bool diving = GamePad.GetState(Game1.game.playerIndex).IsButtonDown(Buttons.A) || Keyboard.GetState().IsKeyDown(Keys.Space);
			if (diving)
			{
				gravity *= 3.5f;
				if (velocity.Y > 0 && !onGround)
				{
					velocity.Y *= 0.8f;
				}
			}

			// Each ability fires only on the frame its button goes down, using lastState saved at
			// the end of the previous Update.
			if (GamePad.GetState(Game1.game.playerIndex).IsButtonDown(Buttons.X) && lastState.IsButtonUp(Buttons.X))
			{
				magnet();
			}
			if (GamePad.GetState(Game1.game.playerIndex).IsButtonDown(Buttons.Y) && lastState.IsButtonUp(Buttons.Y))
			{
				glide();
			}
			if (GamePad.GetState(Game1.game.playerIndex).IsButtonDown(Buttons.B) && lastState.IsButtonUp(Buttons.B))
			{
				boost();
			}

			onGround = false;
			// If no segment spans the pig's X, minHeight stays at the current Y and no ground
			// contact is detected.
			minHeight = position.Y;

			int start = lastSegment - 10;
			if (start < 0)
				start = 0;

			for (int i = start; i < Game1.game.levels[Game1.game.currentLevel].segments.Count; i++)
			{
				LineSegment seg = Game1.game.levels[Game1.game.currentLevel].segments[i];
				// A segment owns the pig when start.X < X <= end.X, so exactly one of two touching
				// segments matches their shared X.
				if (seg.start.X < position.X && seg.end.X >= position.X)
				{
					// This is your segment
					float dist = position.X - seg.start.X;
					// interp is chosen so that start + dir * interp lies at the pig's X; its Y is
					// the ground height there.
					float interp = dist / seg.dir.X;

					minHeight = seg.start.Y + seg.dir.Y * interp;
					// Predicts next frame's height; landing within 2 units above the ground counts
					// as contact.
					if (position.Y + velocity.Y * gameTime.ElapsedGameTime.TotalSeconds <= minHeight + 2)
					{
						float amt = gravity;
						if (seg.dir.Y > 0)
							amt *= 0.8f;

						// bounce is amt times the downward component of dir, so downhill segments
						// add speed and uphill ones remove it, using 80% of gravity uphill.
						float bounce = amt * Vector3.Dot(Vector3.Down, seg.dir);
						float newSpeed = velocity.Length();
						newSpeed -= bounce;

						// Speed after contact never falls below 400.
						if (newSpeed < 400)
							newSpeed = 400;

						// Keeps half the old velocity and adds half of newSpeed along the slope,
						// steering the pig along the ground.
						velocity *= 0.5f;
						velocity += seg.dir * newSpeed * 0.5f;

						onGround = true;
					}

					// Recorded even when the pig is above the segment, so the next search window
					// tracks the pig in the air too.
					lastSegment = i;
					break;
				}
			}

			// Collided with the ground
			if (onGround)
			{
				flapStrength = flapDefaultStrength;
				position.Y = minHeight;

				// Determine if you slammed
				if (!wasOnGround)
				{					
					LineSegment seg = Game1.game.levels[Game1.game.currentLevel].segments[lastSegment];
					Vector3 v = velocity;
					if (v.LengthSquared() > 0)
						v.Normalize();
					Vector3 g = seg.dir;
					g.Normalize();
					float dot;
					Vector3.Dot(ref g, ref v, out dot);
					if (dot > 0.95f)
					{
						// Perfect slide
						if (timeInAir > 0.75f)
						{
							particleSpawner = 1.0f;
							scoreMultiplier++;
							velocity += v * 250;
							Game1.game.hud.addGood();
							SoundManager.PlaySound(Sounds.PerfectSlide);
						}
					}
					else
					{
						// Missed slide
						if (scoreMultiplier > 1)
						{
							int num = (Game1.random.Next(5) + 10);
							Game1.game.hud.addBad();
							for (int i = 0; i < num; i++)
							{
								Game1.game.particleManager.addParticle(position, Color.Red, 20 + Game1.random.Next(20));
							}
							velocity *= 0.6f;
							SoundManager.PlaySound(Sounds.BadLanding);
						}
						else
						{
							SoundManager.PlaySound(Sounds.Hit);
						}
						scoreMultiplier = 1;
					}
				}
			}

			streamer.setPosition(position + new Vector3(80, 80, 0), minHeight);
			streamer2.setPosition(position + new Vector3(80, 110, 0), minHeight + 800);
			streamer3.setPosition(position + new Vector3(80, 50, 0), minHeight + 1600);
			streamerRainbow.setPosition(position + new Vector3(80, 80, 0), minHeight);

			// The dive hint shows before X 17000 while the segment slopes downward and the pig is
			// less than 300 above it.
			if (position.X < 17000)
			{
				LineSegment seg = Game1.game.levels[Game1.game.currentLevel].segments[lastSegment];
				if (seg.dir.Y < 0 && (position.Y - minHeight) < 300)
				{
					showDiveHelp = true;
				}
				else
				{
					showDiveHelp = false;
				}
			}
			else
			{
				showDiveHelp = false;
			}

			if (position.X > 17000 && !onGround && canShowFlapHelp)
			{
				canShowFlapHelp = false;
				flapHelpTimer = 4.0f;
			}

			flapHelpTimer -= (float)gameTime.ElapsedGameTime.TotalSeconds;

			// Update in air times
			if (!onGround)
			{
				// Airborne time refills at 0.25 per second, so 4 s of flight buy back 1 s of
				// meter.
				timeAvailable += (float)gameTime.ElapsedGameTime.TotalSeconds * airTimeRate;
				if (diving)
				{
					// Diving trims horizontal speed by 1% per Update; gliding is ignored while
					// diving.
					velocity.X *= 0.99f;
				}
				else if (glideOn)
				{
					// Gliding cuts gravity to -13.2 and damps vertical speed by 10% upward or 5%
					// downward each Update.
					gravity *= 0.4f;
					if (velocity.Y > 0)
						velocity.Y *= 0.9f;
					else
						velocity.Y *= 0.95f;
				}
				velocity.Y += gravity;

				updateShakeFlap();

				timeInAir += (float)gameTime.ElapsedGameTime.TotalSeconds;

				// In trial mode, flying 0.5 s past the end of level 0's last segment asks the game
				// to pause.
				if (timeInAir > 0.5f && position.X > Game1.game.levels[0].segments[Game1.game.levels[0].segments.Count - 1].end.X)
				{
					if (Guide.IsTrialMode)
					{
						Game1.game.pauseForTrial = true;
					}
				}

				// In the gap between the first two levels, with no title queued, the meter is
				// rescaled while its fill is kept. With levelsCount 3 and 10 of 20 left, maxTime
				// becomes 12 and timeAvailable 6; maxTime never goes below 8.
				if (Game1.game.levels.Count > 1 && position.X > Game1.game.levels[0].segments[Game1.game.levels[0].segments.Count - 1].end.X && position.X <= Game1.game.levels[1].segments[Game1.game.levels[1].segments.Count - 1].start.X && Game1.game.levelTitles.Count == 0)
				{
					float percent = timeAvailable / maxTime;
					maxTime = 15 - Game1.game.levelsCount;
					if (maxTime < 8)
						maxTime = 8;
					timeAvailable = maxTime * percent;
					string name = "Level " + Game1.game.levelsCount.ToString() + "\n";
					Level currentLevel = Game1.game.levels[Game1.game.levels.Count - 1];
					name += "Length: " + (currentLevel.xScale * 250 * currentLevel.islandLength / 500).ToString("#") + "m";
					Game1.game.levelTitles.Add(new LevelTitle(name));
				}
			}
			// On ground
			else
			{
				// Landing ends any glide and resets the airtime count used by the slide check.
				glideOn = false;
				float amt = 1;
				if (scoreMultiplier > 1)
					amt = 0.5f;
				timeAvailable += (float)gameTime.ElapsedGameTime.TotalSeconds * groundTimeRate * amt;
				timeInAir = 0;
			}
			
			// The warning sound starts below 20% of maxTime, while Draw's warning text fades in
			// below 25%.
			if (timeAvailable < maxTime * 0.2)
			{
				SoundManager.PlaySound(Sounds.TimeWarning);
			}
			else
			{
				SoundManager.stopTimeWarning();
			}

			float lastY = position.Y;
			position += velocity * (float)gameTime.ElapsedGameTime.TotalSeconds;
			// On the ground the Y from integration is discarded and the pig stays on the slope.
			if (onGround)
				position.Y = minHeight;

			// Plays once per upward crossing of Y 2000.
			if (lastY < 2000 && position.Y >= 2000)
			{
				SoundManager.PlaySound(Sounds.Squee);
			}

			if (particleSpawner > 0)
			{
				nextParticle -= (float)gameTime.ElapsedGameTime.TotalSeconds;
				if (nextParticle <= 0)
				{
					// Scatters 1 to 10 particles at random points along last frame's path every
					// 0.1 s.
					Vector3 dir = position - lastPosition;
					int num = 1 + Game1.random.Next(10);
					for (int i = 0; i < num; i++)
					{
						Vector3 p = lastPosition + dir * (Game1.random.Next(100) * 0.01f);
						Game1.game.particleManager.addParticle(p, Color.Green, 20 + Game1.random.Next(20));
					}
					nextParticle = 0.1f;
				}
			}
			particleSpawner -= (float)gameTime.ElapsedGameTime.TotalSeconds;

			if (timeAvailable > maxTime)
				timeAvailable = maxTime;

			boostRecharge -= (float)gameTime.ElapsedGameTime.TotalSeconds;
			magnetRecharge -= (float)gameTime.ElapsedGameTime.TotalSeconds;
			glideRecharge -= (float)gameTime.ElapsedGameTime.TotalSeconds;

			// Score grows with X progress times the multiplier: moving 1000 units at multiplier 3
			// adds 6. Moving backward can lower it, never below 0.
			score += (position.X - lastX) / 500f * scoreMultiplier;
			if (score < 0)
				score = 0;
			lastX = position.X;

			if (onGround)
			{
				animTransition -= (float)gameTime.ElapsedGameTime.TotalSeconds * 3;
			}
			else
			{
				animTransition += (float)gameTime.ElapsedGameTime.TotalSeconds * 3;
			}

			if (animTransition <= 0)
				animTransition = 0;
			else if (animTransition >= 1)
				animTransition = 1;

			TimeSpan t = gameTime.ElapsedGameTime;
			// Animation time is scaled by speed / 1000, so at speed 500 both clips play at half
			// rate.
			TimeSpan s = new TimeSpan((int)(t.Ticks * velocity.Length() / 1000.0f));

			animRun.Update(s, true, Matrix.Identity);
			// While gliding, the fly clip stops advancing once its time is within 0.1 s of 0.25 s,
			// holding that pose.
			if (!glideOn || Math.Abs(0.25 - animFly.CurrentTime.TotalSeconds) > 0.1f)
				animFly.Update(s, true, Matrix.Identity);

			wasOnGround = onGround;
			center = position;
			center.Y += 50;

			// Magnet level 2 gives 750 + 250 = 1000.
			starRadius = radius + magnetStrength;

			glideTime -= (float)gameTime.ElapsedGameTime.TotalSeconds;
			if (glideTime <= 0)
				glideOn = false;

			magnetTime -= (float)gameTime.ElapsedGameTime.TotalSeconds;
			if (magnetTime <= 0)
			{
				if (SoundManager.magnetLoop != null)
					SoundManager.magnetLoop.Stop();
				magnetOn = false;
			}
			if (!magnetOn)
				magnetStrength = 0;

			lastPosition = position;
			// Saved after all input checks so the next Update can detect new presses.
			lastState = GamePad.GetState(Game1.game.playerIndex);
		}

		public void Draw(GameTime gameTime)
		{
			// Moves rotation 12 per second toward the velocity angle, about 20% of the gap per
			// frame at 60 frames per second.
			rotation += ((float)Math.Atan2(velocity.Y, velocity.X) - rotation) * 12*(float)gameTime.ElapsedGameTime.TotalSeconds;

			// Draw magnet trails
			if (magnetOn)
			{
				// Two additive glow quads rotate in opposite directions, read depth without
				// writing it, and are centred 62.5 above the pig. Depth and blend states are
				// restored afterwards for the opaque model.
				Game1.game.GraphicsDevice.DepthStencilState = DepthStencilState.DepthRead;
				Game1.game.GraphicsDevice.BlendState = BlendState.Additive;
				basicEffect.View = Game1.game.camera.View;
				basicEffect.Projection = Game1.game.camera.Projection;
				basicEffect.Texture = magnetglow;
				basicEffect.TextureEnabled = true;
				basicEffect.Alpha = 0.35f;
				basicEffect.World = Matrix.CreateScale(1.25f) * Matrix.CreateRotationZ((float)gameTime.TotalGameTime.TotalSeconds) * Matrix.CreateTranslation(position.X, position.Y + radius * 0.25f, position.Z);
				basicEffect.CurrentTechnique.Passes[0].Apply();
				Game1.game.GraphicsDevice.DrawUserPrimitives<VertexPositionTexture>(PrimitiveType.TriangleStrip, verts, 0, 2);

				basicEffect.World = Matrix.CreateScale(1.25f) * Matrix.CreateRotationZ(-(float)gameTime.TotalGameTime.TotalSeconds) * Matrix.CreateTranslation(position.X, position.Y + radius*0.25f, position.Z);
				basicEffect.CurrentTechnique.Passes[0].Apply();
				Game1.game.GraphicsDevice.DrawUserPrimitives<VertexPositionTexture>(PrimitiveType.TriangleStrip, verts, 0, 2);
				Game1.game.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
				Game1.game.GraphicsDevice.BlendState = BlendState.Opaque;				
			}

			// Draw Streamers
			streamer.Draw(gameTime.ElapsedGameTime);
			streamer2.Draw(gameTime.ElapsedGameTime);
			streamer3.Draw(gameTime.ElapsedGameTime);
			if (scoreMultiplier > minRainbowMult)
			{
				streamerRainbow.Draw(gameTime.ElapsedGameTime); 
			}

			// Draw Pig
			blendAnims();
			foreach (CpuSkinnedModelPart mesh in model.Parts)
			{
				mesh.Effect.Texture = texture;
				mesh.Effect.TextureEnabled = true;
				mesh.SetBones(blendedBones);
				mesh.Effect.View = Game1.game.camera.View;
				mesh.Effect.Projection = Game1.game.camera.Projection;
				mesh.Effect.SpecularColor = new Vector3(0);
				mesh.Effect.CurrentTechnique.Passes[0].Apply();
				mesh.Effect.DiffuseColor = Vector3.One;
				mesh.Effect.AmbientLightColor = Vector3.Zero;
				mesh.Effect.LightingEnabled = false;
				mesh.Draw();
			}

			if (showDiveHelp)
			{
				diveAlpha += (float)gameTime.ElapsedGameTime.TotalSeconds * 5;
			}
			else
			{
				diveAlpha -= (float)gameTime.ElapsedGameTime.TotalSeconds * 5;
			}
			if (diveAlpha > 1)
				diveAlpha = 1;
			else if (diveAlpha < 0)
				diveAlpha = 0;
			Game1.game.spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied);
			// Each hint is centred horizontally on x 640 and fades at 5 per second, reaching full
			// opacity in 0.2 s.
			Game1.game.spriteBatch.DrawString(Game1.game.font, "Hold A to Dive", new Vector2(640 - Game1.game.font.MeasureString("Hold A to Dive").X * 0.5f, 550), new Color(1,1,1,diveAlpha));
			Game1.game.spriteBatch.End();

			if (flapHelpTimer > 0)
				flapAlpha += (float)gameTime.ElapsedGameTime.TotalSeconds * 5;
			else
				flapAlpha -= (float)gameTime.ElapsedGameTime.TotalSeconds * 5;
			if (flapAlpha > 1)
				flapAlpha = 1;
			else if (flapAlpha < 0)
				flapAlpha = 0;

			Game1.game.spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied);
			Game1.game.spriteBatch.DrawString(Game1.game.font, "Tap R Shoulder to fly farther!", new Vector2(640 - Game1.game.font.MeasureString("Tap R Shoulder to fly farther!").X * 0.5f, 430), new Color(1,1,1,flapAlpha));
			Game1.game.spriteBatch.End();

			// The jump hint needs the pig past the level's sign, the level fully generated, and
			// fewer than 3 islands counted.
			if (position.X > Game1.game.levels[Game1.game.currentLevel].signPosition.X && Game1.game.levels[Game1.game.currentLevel].doneGenerating && islandCount < 3)
			{
				jumpAlpha += (float)gameTime.ElapsedGameTime.TotalSeconds * 5;
			}
			else
			{
				jumpAlpha -= (float)gameTime.ElapsedGameTime.TotalSeconds * 5;
			}
			if (jumpAlpha > 1)
				jumpAlpha = 1;
			else if (jumpAlpha < 0)
				jumpAlpha = 0;
			Game1.game.spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied);
			Game1.game.spriteBatch.DrawString(Game1.game.font, "Jump Approaches!", new Vector2(640 - Game1.game.font.MeasureString("Jump Approaches!").X * 0.5f, 550), new Color(1, 1, 1, jumpAlpha));
			Game1.game.spriteBatch.End();

			if (timeAvailable / maxTime < 0.25f)
			{
				warningAlpha += (float)gameTime.ElapsedGameTime.TotalSeconds * 3;
			}
			else
			{
				warningAlpha -= (float)gameTime.ElapsedGameTime.TotalSeconds * 3;
			}
			if (warningAlpha < 0)
				warningAlpha = 0;
			else if (warningAlpha > 1)
				warningAlpha = 1;
			Game1.game.spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied);
			Game1.game.spriteBatch.DrawString(Game1.game.font, "Moon is setting, Fly more!", new Vector2(640 - Game1.game.font.MeasureString("Moon is setting, Fly more!").X * 0.5f, 430), new Color(1, 1, 1, warningAlpha));
			Game1.game.spriteBatch.End();
		}

		/// <summary>
		/// Per bone, slerps rotations and lerps translations between run and fly by animTransition.
		/// It then scales the result by 6, turns it -1.57 about Y, tilts it by rotation and places
		/// it at the pig's X and Y with Z 0.
		/// </summary>
		void blendAnims()
		{
			Matrix[] runMatrices = animRun.GetSkinTransforms();
			Matrix[] flyMatrices = animFly.GetSkinTransforms();
			Matrix newTransform = Matrix.CreateScale(6) * Matrix.CreateRotationY(-1.57f) * Matrix.CreateRotationZ(rotation) * Matrix.CreateTranslation(position.X, position.Y, 0);
			for (int i = 0; i < runMatrices.Length; i++)
			{
				Quaternion run = Quaternion.CreateFromRotationMatrix(runMatrices[i]);
				Quaternion fly = Quaternion.CreateFromRotationMatrix(flyMatrices[i]);

				Quaternion rot;
				Quaternion.Slerp(ref run, ref fly, animTransition, out rot);

				Vector3 runTrans = runMatrices[i].Translation;
				Vector3 flyTrans = flyMatrices[i].Translation;
				Vector3 trans;
				Vector3.Lerp(ref runTrans, ref flyTrans, animTransition, out trans);
				blendedBones[i] = Matrix.CreateFromQuaternion(rot) * Matrix.CreateTranslation(trans) * newTransform;
			}
		}

		/// <summary>
		/// Needs the cooldown spent and any of unlocked[0..2]; the highest unlocked index sets
		/// level. Level 3 adds 1500 along the travel direction in the X-Y plane and recharges in 10
		/// s; level 1 adds 500 and needs 30 s.
		/// </summary>
		public void boost()
		{
			if (boostRecharge > 0)
			{
				return;
			}
			if (!Unlockables.unlocked[2] && !Unlockables.unlocked[1] && !Unlockables.unlocked[0])
			{
				return;
			}
			Vector3 dir = velocity;
			dir.Z = 0;
			if (dir.LengthSquared() > 0)
				dir.Normalize();
			float level = 0;
			if (Unlockables.unlocked[2])
				level = 3;
			else if (Unlockables.unlocked[1])
				level = 2;
			else if (Unlockables.unlocked[0])
				level = 1;
			velocity += dir * level * 500;
			boostRecharge = (4.0f - level) * 10;

			int num = (Game1.random.Next(5) + 10);
			for (int i = 0; i < num; i++)
			{
				Game1.game.particleManager.addParticle(lastPosition, Color.Gray, 20 + Game1.random.Next(20));
			}
			SoundManager.PlaySound(Sounds.Boost);
		}

		/// <summary>
		/// Works only in the air. unlocked[3..5] give levels 1 to 3, lasting 3, 6 or 9 s with 30,
		/// 20 or 10 s cooldowns.
		/// </summary>
		public void glide()
		{
			if (onGround || glideRecharge > 0)
			{
				return;
			}
			if (!Unlockables.unlocked[5] && !Unlockables.unlocked[4] && !Unlockables.unlocked[3])
			{
				return;
			}

			int level = 0;
			if (Unlockables.unlocked[5])
				level = 3;
			else if (Unlockables.unlocked[4])
				level = 2;
			else if (Unlockables.unlocked[3])
				level = 1;
			if (level > 0)
				glideOn = true;
			glideTime = 3 * level;
			glideRecharge = (4 - level) * 10;
			SoundManager.PlaySound(Sounds.Glide);
		}

		/// <summary>
		/// unlocked[6..8] give levels 1 to 3: strength 500, 750 or 1000 for 7 s, with 30, 20 or 10
		/// s cooldowns. Update stops the loop sound when time runs out.
		/// </summary>
		public void magnet()
		{
			if (magnetRecharge > 0)
			{
				return;
			}
			if (!Unlockables.unlocked[8] && !Unlockables.unlocked[7] && !Unlockables.unlocked[6])
			{
				return;
			}

			int level = 0;
			if (Unlockables.unlocked[8])
				level = 3;
			else if (Unlockables.unlocked[7])
				level = 2;
			else if (Unlockables.unlocked[6])
				level = 1;
			if (level > 0)
				magnetOn = true;
			magnetStrength = (level + 1) * radius;
			magnetRecharge = (4 - level) * 10;
			magnetTime = 7;
			SoundManager.PlaySound(Sounds.MagnetLoop);	
		}

	}
}
