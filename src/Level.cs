/*
 * Builds, extends and draws a procedurally generated hill island. Ground points are kept in nodes;
 * each batch of new points is subdivided and smoothed, then turned into LineSegments and into a
 * banded, textured triangle mesh stored in a TerrainArray. The constructor can generate the first
 * chunk. Update is called each frame and adds chunks of segmentRange nodes while the last node
 * lies within minToGen of the pig. Once currentCount reaches islandLength, it adds a final falling
 * slope with a warning sign. Draw renders up to ten bushes, the sign, and the window of terrain
 * vertices that Update picked near the pig.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace PigsCantFly {
    public class Level {
        const float totalTime = 30;

        /// <summary>
        /// Holds one segment per consecutive pair of nodes, in the same order, so the last two
        /// segments always belong to the last three nodes that each chunk splice replaces.
        /// </summary>
        public List<LineSegment> segments = new List<LineSegment>();
        const float step = MathHelper.TwoPi / 100;

        BasicEffect basicEffect;
        DualTextureEffect dualEffect;

        float starSpacer = 40;
        /// <summary>
        /// Holds 54 vertices (vertsPerNode) per node pair, in node order, so vertex index k *
        /// vertsPerNode is where node k's geometry starts.
        /// </summary>
        TerrainArray verts;

        float timeLeft = totalTime;

        Texture2D moon;

        Texture2D bushTexture;
        Texture2D warningSign;

        VertexPositionTexture[] bushVerts;
        /// <summary>
        /// X, Y and Z give a bush position and W is +1 or -1 to mirror it horizontally. Entries are
        /// appended as terrain grows, so the front of the list is the leftmost bush.
        /// </summary>
        List<Vector4> bushPos = new List<Vector4>();


        /// <summary>
        /// These fields are the generator's cursor, shared by addNode, addEndSlope and the start
        /// slopes: the x of the next node, the current height, and a damped vertical velocity.
        /// </summary>
        float nextXPos = 0;
        float height = 9;
        float lastSlope = 0;
        float yPos = 0;
        float yVelocity = 0;

        public Vector3 signPosition;
        float signRotation = 0;
        public float xScale = 1.5f;

        float overallY = -1000;
        int overallCount = 10;

        float levelGap = 2000;

        public Level(bool generate) {
            timeLeft = totalTime;
            verts = new TerrainArray(20000);

		
            // generate the texture for our level, clear prior generations beforehand
	        TextureGenerator.Generate();
            // Generate must run before these two reads, because the texture and rotation are taken
            // from TextureGenerator's static state.
            levelTexture = TextureGenerator.currentTexture;
            textureRotation = TextureGenerator.rotation;

            // generateIsland runs before xScale and islandLength are set below, so the first chunk
            // and its endOfLevel estimate use xScale 1.5 and the base islandLength of 200.
            if (generate)
                generateIsland();
            

            basicEffect = new BasicEffect(Game1.game.GraphicsDevice);
            dualEffect = new DualTextureEffect(Game1.game.GraphicsDevice);

            bushTexture = Game1.game.Content.Load<Texture2D>("bush");
            dirtTexture = Game1.game.Content.Load<Texture2D>("dirtTexture");
            // s is the half-size of the quad, so the bush and sign quad spans 64 by 64 units
            // before scaling.
            float s = 32;

            // The corners go in triangle-strip order (right-bottom, left-bottom, right-top,
            // left-top), which makes two triangles. V = 1 is at the bottom.
            bushVerts = new VertexPositionTexture[4];
            bushVerts[0] = new VertexPositionTexture(new Vector3(s, -s, 0), new Vector2(1, 1));
            bushVerts[1] = new VertexPositionTexture(new Vector3(-s, -s, 0), new Vector2(0, 1));
            bushVerts[2] = new VertexPositionTexture(new Vector3(s, s, 0), new Vector2(1, 0));
            bushVerts[3] = new VertexPositionTexture(new Vector3(-s, s, 0), new Vector2(0, 0));

            moon = Game1.game.Content.Load<Texture2D>("moon");
            warningSign = Game1.game.Content.Load<Texture2D>("warningSign");

            // Next(100) gives 0 to 99, so xScale ranges from 1.3 to 1.993. It stretches the
            // horizontal spacing of every node that addNode adds.
            xScale = 1.3f + Game1.random.Next(100) * 0.01f * 0.7f;

            // Each level already in the game adds 10 nodes to the island. For example, with
            // levelsCount 3, islandLength is 230.
            islandLength += Game1.game.levelsCount * 10;

        }

        /// <summary>
        /// Each chunk is joined to the old terrain by reusing its last three nodes. After
        /// subdivision and smoothing, the old last two segments, the last 2 * vertsPerNode vertices
        /// and the last three nodes are replaced, which removes the seam.
        /// </summary>
        public void Update() {
            // This code handles whether we need to generate another chunk of terrain
            // there are two stages to generating terrain. 
            // (a) In the first stage, we generate the main part of the level.
            // (b) in the second stage, we write a waterfall at the end

            // while we do perform both stages in the same frame, we do split their processing
            // to make this not a problem. Essentially, this code is ran every frame - until all of the terrain has been generated (stage B having been called)
            // under ideal circumstances, by the time we put the waterfall on the end of the level, the player should not be able to experience frame rate hiccups from the process.

            // stage A:
            if (nodes[nodes.Count - 1].X < Game1.game.pig.position.X + minToGen) {
                List<Vector3> newNodes = new List<Vector3>();
                // go on from the last node, which a level read back from a saved state also has
                nextXPos = nodes[nodes.Count - 1].X;
                yPos = nodes[nodes.Count - 1].Y;

                // currentCount counts every addNode call, including those made in generateIsland,
                // so stage A stops once the total reaches islandLength.
                if (currentCount < islandLength && !doneGenerating) {
                    // These three overlap nodes are copied in so that smoothing can bend the old
                    // end into the new nodes.
                    newNodes.Add(nodes[nodes.Count - 3]);
                    newNodes.Add(nodes[nodes.Count - 2]);
                    newNodes.Add(nodes[nodes.Count - 1]);

                    // There is a 50% chance of one star ring per chunk, at a node index from 0 to
                    // segmentRange - 2.
                    int specialNodeIndex = -1;
                    if (Game1.random.Next(100) < 50)
                        specialNodeIndex = Game1.random.Next(segmentRange - 1);


                    for (int i = 0; i < segmentRange; i++) {
                        addNode(ref newNodes);

 
                        // generate a star ring, and then raise it up a bit more than the ground.
                        if (i == specialNodeIndex) {
                            Vector3 adjust = newNodes[newNodes.Count - 1];
                            // The ring sits 600 to 3599 units above the chosen node.
                            adjust.Y += 600 + Game1.random.Next(3000);
                            Game1.game.starManager.addStarRing(adjust);

                        }
                    }

                    // With 13 nodes (3 overlap plus 10 new), two tessellation passes give 25 and
                    // then 49 nodes. That makes 48 segments and 48 * 54 vertices.
                    tesselateNodes(ref newNodes);
                    smoothNodes(ref newNodes);


                    // copy an preexisting nodes to generate smooth transition and 
                    // seamless island
                    segments.RemoveAt(segments.Count - 1);
                    segments.RemoveAt(segments.Count - 1);

                    generateSegments(ref newNodes);

                    // remove the smoothed nodes from the nodes list and add new nodes
                    verts.removeFromEnd(vertsPerNode * 2);
                    // addToMesh runs while nodes still holds the old tail, so its startCount comes
                    // from the count before the three overlap nodes are removed.
                    addToMesh(ref newNodes);
                    // The three old nodes removed here come back as the first three entries of
                    // newNodes, now smoothed.
                    nodes.RemoveAt(nodes.Count - 1);
                    nodes.RemoveAt(nodes.Count - 1);
                    nodes.RemoveAt(nodes.Count - 1);
                    nodes.AddRange(newNodes);
                }

                // stage B:
                if (currentCount >= islandLength && !doneGenerating) {
                    newNodes.Clear();

                    newNodes.Add(nodes[nodes.Count - 3]);
                    newNodes.Add(nodes[nodes.Count - 2]);
                    newNodes.Add(nodes[nodes.Count - 1]);

                    // nextXPos and yPos were set from the last node at the top of Update, so the
                    // end slope continues from there.
                    addEndSlope(ref newNodes);
                    doneGenerating = true;
                    tesselateNodes(ref newNodes);
                    smoothNodes(ref newNodes);

                    segments.RemoveAt(segments.Count - 1);
                    segments.RemoveAt(segments.Count - 1);

                    generateSegments(ref newNodes);
                    verts.removeFromEnd(vertsPerNode * 2);
                    addToMesh(ref newNodes);
                    nodes.RemoveAt(nodes.Count - 1);
                    nodes.RemoveAt(nodes.Count - 1);
                    nodes.RemoveAt(nodes.Count - 1);
                    nodes.AddRange(newNodes);

                    // This replaces the estimate made in generateIsland with the real x of the
                    // final node.
                    endOfLevel = nodes[nodes.Count - 1].X;
                    nextLevelPoint = endOfLevel - 7500;
                }
            }

            // skip the nodes that are far behind the player so they are not drawn
            while (nodes[vertNode].X < Game1.game.pig.position.X - 2800) {
                vertNode++;
                if (vertNode > nodes.Count - 1)
                    break;
            }
            // The clamp keeps vertNode a valid index when every node is more than 2800 units
            // behind the pig.
            if (vertNode > nodes.Count - 1)
                vertNode = nodes.Count - 1;

            // vertEnd is a triangle count: 54 / 3 * 150 = 2700 triangles, or 150 node pairs from
            // vertStart. It is cut down to the triangles that remain in verts.
            vertStart = vertNode * vertsPerNode;
            vertEnd = vertsPerNode / 3 * 150;
            vertEnd = Math.Min(vertEnd, (verts.Count - vertStart) / 3);

            // At most one bush is dropped per frame, once it is 1000 units behind the pig.
            if (bushPos.Count > 0 && bushPos[0].X < Game1.game.pig.position.X - 1000)
                bushPos.RemoveAt(0);

        }

        /// <summary>
        /// Resets the cursor and rebuilds nodes from scratch, then runs the same pipeline as Update
        /// on the whole list: tessellate, smooth, make segments, then make the mesh.
        /// </summary>
        void generateIsland() {
            nextXPos = 0;
            yPos = 0;
            lastSlope = 0;

            nodes.Clear();

            // if this is the first level, this code is run:
            if (Game1.game.levels.Count == 0) {
                startOfLevel = 0;
                addStartSlope();

                // 56 nodes are spaced 250 apart without xScale.
                for (int i = 0; i < 50 + 6; i++) {
                    nextXPos += 250 ;
                    // Each step adds sin(i / 8 * 2 * 3.14) * 200, so the height swings with a
                    // period of about 8 nodes.
                    yPos += (float) Math.Sin((i / 8.0f) * 2 * 3.14f) * 200;

                    nodes.Add(new Vector3(nextXPos, yPos, 0));

                }
            }
            else {
                // if this isnt the first level, then we simply build off the last level
                var lastLevel = Game1.game.levels[Game1.game.levels.Count - 1];

                // A later level starts levelGap (2000) units after the previous level's real end.
                nextXPos = lastLevel.endOfLevel + levelGap;
                startOfLevel = nextXPos;
                addRisingSlope();
            }


            for (int i = 0; i < segmentRange; i++)
                addNode(ref nodes);

            // This is an estimate from the node count alone. For example, 200 * 250 * 1.5 = 75000.
            // It ignores the start slope and later offsets, and Update overwrites it when the end
            // slope is added.
            endOfLevel = islandLength * 250 * xScale;

            nextLevelPoint = endOfLevel - 7500;

            // Tessellation must come before smoothing so that the inserted midpoints get smoothed
            // too. Segments and mesh are built from the final positions.
            tesselateNodes(ref nodes);
            smoothNodes(ref nodes);
            generateSegments(ref nodes);
            addToMesh(ref nodes);
        }

        // this code adds a rising slope onto the existing island.
        void addRisingSlope() {
            // The climb goes from -1500 up to 0 over one 250 * xScale step.
            nodes.Add(new Vector3(nextXPos, -1500, 0));
            nextXPos += 250 * xScale;
            nodes.Add(new Vector3(nextXPos, 0, 0));
        }
        // this code adds a falling slope onto the level, signifying the end of it.
        void addEndSlope(ref List<Vector3> modify) {
         
            // The sign starts at the last node. It is then moved 150 units using the swapped
            // components of the last segment's direction, and turned to that direction's angle.
            signPosition = new Vector3(nextXPos, yPos, 0);
            var slopeDirection = modify[modify.Count - 1] - modify[modify.Count - 2];
            slopeDirection.Normalize();
            
            signPosition.X += slopeDirection.Y * 150;
            signPosition.Y += slopeDirection.X * 150;
            signRotation = (float) Math.Atan2(slopeDirection.Y, slopeDirection.X);

            // 28 nodes are spaced 375 apart, with a sine wobble of amplitude 250.
            for (int i = 0; i < 28; i++) {
                nextXPos += 375;
                yPos += (float)Math.Sin((i / 8.0f) * 2 * 3.14f) * 250;

                modify.Add(new Vector3(nextXPos, yPos, 0));

            }

            // The two last nodes drop to -300 and then -1500, ending the island.
            nextXPos += 375;
            yPos = -300;

            modify.Add(new Vector3(nextXPos, yPos, 0));
            nextXPos += 375;
            yPos = -1500f;
            modify.Add(new Vector3(nextXPos, yPos, 0));
        }

        // this function adds a starting slope for Level 0.
        void addStartSlope() {
            // The two fixed nodes at x -3000 and -600 form a flat ledge at height 1000 before the
            // descent begins.
            nodes.Add(new Vector3(-3000, 1000, 0));

            nodes.Add(new Vector3(-600, 1000, 0));


            nextXPos += 100 * xScale;
            nodes.Add(new Vector3(nextXPos, 900, 0));

            nextXPos += 250 * xScale;
            nodes.Add(new Vector3(nextXPos, 500, 0));

            nextXPos += 250 * xScale;
            nodes.Add(new Vector3(nextXPos, 400, 0));

            nextXPos += 250 * xScale;
            nodes.Add(new Vector3(nextXPos, 0, 0));
            // This leaves nextXPos one step past the last added node, ready for the next node.
            nextXPos += 250 * xScale;


        }

        // takes the list of vectors and converts them to lines.
        void generateSegments(ref List<Vector3> modify) {
            // N nodes give N - 1 segments. A list with fewer than two nodes adds none.
            for (int i = 0; i < modify.Count - 1; i++) {
                var seg = new LineSegment();
                seg.start = modify[i];
                seg.end = modify[i + 1];
                seg.Calculate();
                segments.Add(seg);
            }
        }
        // this function properly translates a list of nodes, into dozens of layers of textured triangles.
        public void addToMesh(ref List<Vector3> modify) {
            // u is the horizontal texture step per node pair.
            float u = .1f;
            // index = i + startCount shifts u by the node count at call time, so each chunk's
            // texture coordinates do not start again from zero.
            int startCount = nodes.Count - 1;




            // The countdown drops by 1 to 5 per node pair. When it goes below zero it resets to
            // 50, and a bush is placed 130 units above the node with a 50% chance.
            int bushSpawn = 20;

            for (int i = 0; i < modify.Count - 1; i++) {

                bushSpawn -= Game1.random.Next(5) + 1;
                if (bushSpawn < 0) {
                    bushSpawn = 50;
                    if (Game1.random.Next(100) < 50)
                        bushPos.Add(new Vector4(modify[i] + Vector3.UnitY * 130, Game1.random.Next(100) < 50 ? -1 : 1));
                }


                // While no star run is active, starSpacer counts down per node pair. At zero it
                // starts a run of 3 to 9 stars and resets to 60.
                if (starCount <= 0)
                    starSpacer--;
                if (starSpacer <= 0) {
                    starCount = Game1.random.Next(3, 10);
                    starSpacer = 60;
                }
                if (starCount > 0) {
                    float dist;
                    // A star is placed on this node only if it is more than 175 units from the
                    // last star in starManager. With no stars, dist is set to 250 so the first one
                    // is always placed.
                    if (Game1.game.starManager.stars.Count == 0)
                        dist = 250;
                    else
                        dist = (Game1.game.starManager.stars[Game1.game.starManager.stars.Count - 1].position - modify[i]).Length();
                    if (dist > 175) {
                        starCount--;
                        Game1.game.starManager.addStar(modify[i], 1);
                    }
                }
                int index = i + startCount;

                // v2 is the top and v1 the bottom of the current band, as offsets below the node
                // height.
                float v1 = -75;
                float v2 = 0;

                float uShift = 1;
                float unitShift = 0.4f;
                float v = 1;

                float distToVert = 0.125f;
                

                Color curColor = Color.Black;
                Color nextColor = Color.Black;

                // 54 = 8 bands * 6 vertices + 6 for the final deep band.
                vertsPerNode = 54;

                // Each band is two triangles. Going down, each band is 1.5 times taller, about
                // 0.06 darker and 0.125 lower in texture v. Bands run 0 to -75, -75 to -112.5,
                // -112.5 to -168.75, and so on.
                for (int j = 0; j < 8; j++) {

                    curColor = new Color(uShift, uShift, uShift);
                    nextColor = new Color(uShift - 0.06f, uShift - 0.06f, uShift - 0.06f);

                    verts.Add(new VertexColorDualTexture(new Vector3(modify[i].X, modify[i].Y + v2, 0),
                        curColor,
                        rotateUV(new Vector2(u * index, v)) + Vector2.UnitX * (unitShift)));
                    verts.Add(new VertexColorDualTexture(new Vector3(modify[i + 1].X, modify[i + 1].Y + v2, 0),
                        curColor,
                        rotateUV(new Vector2(u * (index + 1), v)) + Vector2.UnitX * (unitShift)));
                    verts.Add(new VertexColorDualTexture(new Vector3(modify[i].X, modify[i].Y + v1, 0),
                        nextColor,
                        rotateUV(new Vector2(u * index, v - distToVert)) + Vector2.UnitX * (unitShift - 0.05f)));


                    verts.Add(new VertexColorDualTexture(new Vector3(modify[i + 1].X, modify[i + 1].Y + v2, 0),
                        curColor,
                        rotateUV(new Vector2(u * (index + 1), v)) + Vector2.UnitX * (unitShift)));
                    verts.Add(new VertexColorDualTexture(new Vector3(modify[i + 1].X, modify[i + 1].Y + v1, 0),
                        nextColor,
                        rotateUV(new Vector2(u * (index + 1), v - distToVert)) + Vector2.UnitX * (unitShift - 0.05f)));
                    verts.Add(new VertexColorDualTexture(new Vector3(modify[i].X, modify[i].Y + v1, 0),
                        nextColor,
                        rotateUV(new Vector2(u * index, v - distToVert)) + Vector2.UnitX * (unitShift - 0.05f)));


                    // After 8 bands, v2 is about -1281 and v1 about -1922, with uShift 0.52 and v
                    // 0.
                    v2 = v1;
                    v1 += v1 * 0.5f;
                    uShift -= 0.06f;
                    v -= distToVert;

                    unitShift -= 0.05f;
                }
                curColor = new Color(uShift, uShift, uShift);
                nextColor = new Color(uShift - 0.06f, uShift - 0.06f, uShift - 0.06f);
                // The final band stretches its bottom five times further down, to about -9611, so
                // the ground fills the space far below.
                v1 += v1 * 4;
                
                verts.Add(new VertexColorDualTexture(new Vector3(modify[i].X, modify[i].Y + v2, 0),
                        curColor,
                        rotateUV(new Vector2(u * index, v)) + Vector2.UnitX * (unitShift)));
                verts.Add(new VertexColorDualTexture(new Vector3(modify[i + 1].X, modify[i + 1].Y + v2, 0),
                    curColor,
                    rotateUV(new Vector2(u * (index + 1), v)) + Vector2.UnitX * (unitShift)));
                verts.Add(new VertexColorDualTexture(new Vector3(modify[i].X, modify[i].Y + v1, 0),
                    nextColor,
                    rotateUV(new Vector2(u * index, v - distToVert)) + Vector2.UnitX * (unitShift - 0.05f)));


                verts.Add(new VertexColorDualTexture(new Vector3(modify[i + 1].X, modify[i + 1].Y + v2, 0),
                    curColor,
                    rotateUV(new Vector2(u * (index + 1), v)) + Vector2.UnitX * (unitShift)));
                    verts.Add(new VertexColorDualTexture(new Vector3(modify[i + 1].X, modify[i + 1].Y + v1, 0),
                    nextColor,
                    rotateUV(new Vector2(u * (index + 1), v - distToVert)) + Vector2.UnitX * (unitShift - 0.05f)));
                verts.Add(new VertexColorDualTexture(new Vector3(modify[i].X, modify[i].Y + v1, 0),
                    nextColor,
                    rotateUV(new Vector2(u * index, v - distToVert)) + Vector2.UnitX * (unitShift - 0.05f)));
            }
        }
        // rotates a UV coordinate set
        Vector2 rotateUV(Vector2 uv) {
            // This rotates the UV by textureRotation radians. For example, with a rotation of
            // pi/2, (1, 0) becomes (0, -1).
            float x = (float)(Math.Cos(textureRotation) * uv.X + Math.Sin(textureRotation) * uv.Y),
                y = (float)(-Math.Sin(textureRotation) * uv.X + Math.Cos(textureRotation) * uv.Y);
            uv.X = x;
            uv.Y = y;
            return uv;
            
        }

        // this smoothes a node flat between the two points.
        void smoothNodes(ref List<Vector3> modify) {
            // Each pass moves a node half way toward the target point.
            float scale = 0.5f;
            

            for (int count = 0; count < smoothCount; count++) {
                // Endpoints stay fixed. The loop runs back to front, so each node is smoothed
                // against a next neighbour that was already moved in this pass.
                for (int i = modify.Count - 2; i > 0; i--) {
                    var p = modify[i - 1];
                    var n = modify[i + 1];
                    var cur = modify[i];

                    Vector3 dir = n - p;
                    dir.Normalize();
                    Vector3 pp = cur - p;
                    float dist = pp.Length();
                    // The target point lies on the line from the previous node toward the next
                    // one, at the same distance from the previous node as the current one.
                    Vector3 projectedPoint = p + dir * dist;

                    dir = projectedPoint - cur;

                    cur += dir * scale;


                    modify[i] = cur;

                }


            }
        }


        int segmentRange = 10;

        // adds a point further on the level.
        void addNode(ref List<Vector3> modify) {
            // Each call adds exactly one node, 250 * xScale past the last.
            currentCount++;

            nextXPos += 250 * xScale;
            // Hysteresis: the bias points up until the height passes 400, then points down until
            // it reaches 0 or below.
            if (yPos <= 0)
                tendUp = true;
            else if (yPos > 400f) {
                tendUp = false;
            }

            float mod = 25;
            if (!tendUp) {
                mod = -25;
            }
            // diff is shifted away from zero: raw -50 to -1 becomes -100 to -51, raw 1 to 49
            // becomes 51 to 99, and 0 stays 0.
            float diff = (Game1.random.Next(100) - 50);
            
            diff += 50 * Math.Sign(diff);
            // The -(yPos - 250) term pulls the height back toward 250. For example, with yPos 0,
            // raw diff -10 (so -60) and tendUp true, lastSlope is -60 + 250 + 25 = 215.
            lastSlope = diff - (yPos - 250) + mod;

            // Velocity keeps 90% of its last value before the slope is added. With a start at 0
            // and the example above, yPos becomes 215.
            yVelocity *= 0.9f;
            yVelocity += lastSlope;
            yPos += yVelocity;
            Vector3 node = new Vector3(nextXPos, yPos, 0);
            modify.Add(node);
        }
        float minToGen = 7500;

        // we found that if we only had a single line segment, the player could see the seams 
        // between each LineSegment. As such, we subdivide the segments here at a very small rate,
        // after each node is initially created.
        void tesselateNodes(ref List<Vector3> modify) {

            //we need to go from back to front
            for (int count = 0; count < tesselationCount; count++) {
                // The loop runs back to front so that an insert does not shift nodes not yet
                // visited. Each pass turns N nodes into 2N - 1.
                for (int i = modify.Count - 2; i >= 0; i--) {

                    Vector3 dif = modify[i] - modify[i + 1];
                    Vector3 middle = modify[i + 1] + dif * 0.5f;

                    modify.Insert(i + 1, middle);

                }
            }

        }

        int currentCount = 0;

        bool tendUp = true;



        float flatRatio = 0;

        public List<Vector3> nodes = new List<Vector3>();

        int smoothCount = 2;

        int tesselationCount = 2;
        
        // not a function used by the game
        // it is how we generated the height-map for Pigs Can't Fly Online
        public float getY(float x, float lastY) {
            // This sets height to 7 and returns 0.8 of lastY plus a random sine term, using a
            // scaled x.
            height = 7;

            x *= 0.1f;


            float pos = -x * 0.1f;
            float ran = (Game1.random.Next(1000) * 0.002f - 1) * height * 0.1f + pos;

            float sin = (float)(Math.Sin(x * ran  * 0.1) * height);
            float max = lastY * 0.8f + sin;

            return max;
        }

        public int islandLength = 200;

        public float startOfLevel;
        public float endOfLevel;

        public float nextLevelPoint;

        public float textureRotation;

        public Texture2D levelTexture;

        public Texture2D dirtTexture;
        int vertStart = 0;
        int vertEnd = 0;

        int segmentGen = 0;
        public bool doneGenerating = false;

        int starCount = 0;


        public void Draw(TimeSpan time) {
            // Nothing is drawn until the generated texture exists.
            if (levelTexture == null)
                return;


            basicEffect.TextureEnabled = true;
            Game1.game.GraphicsDevice.SamplerStates[0] = SamplerState.LinearWrap;


            basicEffect.VertexColorEnabled = true;
            // Set camera for other objects - like the terrain
            basicEffect.View = Game1.game.camera.View;
            basicEffect.Projection = Game1.game.camera.Projection;
            basicEffect.Alpha = 0.3f;
            basicEffect.VertexColorEnabled = true;
            basicEffect.Texture = levelTexture;
            basicEffect.Alpha = 1;

            basicEffect.Texture = bushTexture;
            basicEffect.VertexColorEnabled = false;

            // Mirrored bushes have a negative X scale, which flips the triangle winding. Culling
            // is turned off so they still show, and depth is off so they draw over the terrain
            // behind.
            Game1.game.GraphicsDevice.RasterizerState = RasterizerState.CullNone;
            Game1.game.GraphicsDevice.DepthStencilState = DepthStencilState.None;

            // Only the first ten bushes in the list are drawn. Update removes passed bushes from
            // the front.
            int bushCount = 10;
            if (bushCount > bushPos.Count)
                bushCount = bushPos.Count;
            for (int i = 0; i < bushCount; i++) {
                // W mirrors the bush. With scale 5, the 64-unit quad covers 320 units.
                basicEffect.World = Matrix.CreateScale(5 * bushPos[i].W, 5, 1) * Matrix.CreateTranslation(bushPos[i].X, bushPos[i].Y, bushPos[i].Z);
                basicEffect.CurrentTechnique.Passes[0].Apply();
                Game1.game.GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleStrip, bushVerts, 0, 2);
            }

            // Culling and depth are restored before the sign and terrain are drawn.
            Game1.game.GraphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
            Game1.game.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            basicEffect.Texture = warningSign;
            basicEffect.World = Matrix.CreateScale(5) * Matrix.CreateRotationZ(signRotation) * Matrix.CreateTranslation(signPosition);
            basicEffect.CurrentTechnique.Passes[0].Apply();
            Game1.game.GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleStrip, bushVerts, 0, 2);


            // The terrain uses vertex colours for the band shading, levelTexture as the first
            // texture and dirtTexture as the second.
            dualEffect.VertexColorEnabled = true;
            dualEffect.Texture = levelTexture;
            dualEffect.World = Matrix.Identity;

            dualEffect.View = Game1.game.camera.View;
            dualEffect.Projection = Game1.game.camera.Projection;
            dualEffect.Texture = levelTexture;
            dualEffect.Texture2 = dirtTexture;
            dualEffect.CurrentTechnique.Passes[0].Apply();
            
            // vertEnd is 0 when no vertices remain past vertStart, so nothing is drawn then.
            if (vertEnd > 0) {
                Game1.game.GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleList, verts.verts, vertStart, vertEnd);
            }

            
        }
        /// <summary>
        /// This is the index of the first node still drawn. It only moves forward.
        /// </summary>
        int vertNode = 0;
        /// <summary>
        /// This must match the vertex count addToMesh writes per node pair. Update uses it to
        /// remove vertices and to find the draw window.
        /// </summary>
        int vertsPerNode = 54;
    }
}
