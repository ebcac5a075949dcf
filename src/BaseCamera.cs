/*
 * Holds camera placement and lens settings, and turns them into view, projection and frustum
 * whenever Update or Reset runs. A derived camera can override UpdateWorldPositions to compute
 * lookAt and desiredPosition from its own state. The LookAt and DesiredPosition getters call that
 * hook before returning, so every matrix rebuild sees fresh values. View and Projection are
 * cached, so setting Position or any lens property has no visible effect until the next Update or
 * Reset.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
 
namespace PigsCantFly
{
    /// <summary>
    /// Base camera class
    /// </summary>
    public class BaseCamera
    {
        /// <summary>
        /// The current viewing frustum
        /// </summary>
        public BoundingFrustum Frustum;
        
        #region Fields

        /// <summary>
        /// Defaults are a 45 degree field of view, a depth range of 1 to 20000 units, and a 16:9
        /// aspect ratio.
        /// </summary>
        protected Vector3 up = Vector3.Up;
        protected float fieldOfView = MathHelper.ToRadians(45.0f);
        protected float nearPlaneDistance = 1.0f;
        protected float farPlaneDistance = 20000.0f;
        protected float aspectRatio = 16.0f / 9.0f;

        /// <summary>
        /// lookAt and position feed CreateLookAt. view and projection are caches that only
        /// UpdateMatrices rebuilds.
        /// </summary>
        protected Vector3 lookAt;
        protected Vector3 position;
        protected Matrix view;
        protected Matrix projection;

        /// <summary>
        /// This is the position that the camera wants to be. You can lerp to it for cinematic effects
        /// </summary>
        protected Vector3 chasePosition;
        /// <summary>
        /// This is the direction that the camera wants to face. You can lerp to it for cinematic effects
        /// </summary>
        protected Vector3 chaseDirection;

        protected Vector3 desiredPosition;
        /// <summary>
        /// Defaults to 20 units along Y. This class only stores the value.
        /// </summary>
        protected Vector3 lookAtOffset = new Vector3(0.0f, 20.0f, 0.0f);

        #endregion

        #region Properties

        /// <summary>
        /// Gets and sets the camera up vector
        /// </summary>
        public Vector3 Up
        {
            get { return up; }
            set { up = value; }
        }

        /// <summary>
        /// Gets and sets the camera look at position
        /// </summary>
        public Vector3 LookAt
        {
            get 
            { 
                // The derived-class hook runs first, so reading LookAt can change lookAt as a side
                // effect.
                UpdateWorldPositions();
                return lookAt;
            }
            set { lookAt = value; }
        }

        /// <summary>
        /// Gets and sets the camera position
        /// </summary>
        public Vector3 Position
        {
            get { return position; }
            set { position = value; }
        }

        /// <summary>
        /// Gets and sets the camera field of view
        /// </summary>
        public float FieldOfView
        {
            get { return fieldOfView; }
            set 
            {
                fieldOfView = value;
                // Clamps the angle to at least 0.01 radians, so a zero or negative angle never
                // reaches CreatePerspectiveFieldOfView, which rejects non-positive angles.
                if (fieldOfView < 0.01f)
                    fieldOfView = 0.01f;
            }
        }

        /// <summary>
        /// Gets and sets the near plane distance
        /// </summary>
        public float NearPlaneDistance
        {
            get { return nearPlaneDistance; }
            // CreatePerspectiveFieldOfView requires 0 < near < far, so values set here and in
            // FarPlaneDistance must keep that order.
            set { nearPlaneDistance = value; }
        }

        /// <summary>
        /// Gets and sets the far plane distance
        /// </summary>
        public float FarPlaneDistance
        {
            get { return farPlaneDistance; }
            set { farPlaneDistance = value; }
        }

        /// <summary>
        /// Gets the view matrix
        /// </summary>
        public Matrix View
        {
            // Reflects the last UpdateMatrices call, not the current Position or LookAt.
            get { return view; }
        }

        /// <summary>
        /// Gets the projection matrix
        /// </summary>
        public Matrix Projection
        {
            get { return projection; }
        }

        /// <summary>
        /// Gets and sets the view's aspect ratio
        /// </summary>
        public float AspectRatio
        {
            get { return aspectRatio; }
            // Takes effect only when the projection is next rebuilt by Update or Reset.
            set { aspectRatio = value; }
        }

        /// <summary>
        /// Gets and sets where the camera wants to be. This and ChaseDirection can be used to
        /// create more cinematic camera effects
        /// </summary>
        public Vector3 ChasePosition
        {
            get { return chasePosition; }
            set { chasePosition = value; }
        }

        /// <summary>
        /// Gets and sets the direction the camera wnats to face. This and ChasePosition can be
        /// used to create more cinematic camera effects
        /// </summary>
        public Vector3 ChaseDirection
        {
            get { return chaseDirection; }
            set { chaseDirection = value; }
        }

        public Vector3 DesiredPosition
        {
            get 
            {
                // Also runs the hook. desiredPosition has no setter, so only a derived
                // UpdateWorldPositions ever fills it.
                UpdateWorldPositions();
                return desiredPosition; 
            }
        }

        public Vector3 LookAtOffset
        {
            get { return lookAtOffset; }
            set { lookAtOffset = value; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// If the camera has its position or look at changes, then it will update the
        /// viewing matrix and frustum
        /// </summary>
        protected virtual void UpdateMatrices()
        {
            // Reads through the properties, so the LookAt getter triggers UpdateWorldPositions
            // here.
            view = Matrix.CreateLookAt(Position, LookAt, Up);
            projection = Matrix.CreatePerspectiveFieldOfView(FieldOfView, AspectRatio, NearPlaneDistance, FarPlaneDistance);
            // The frustum is built from view times projection, so its planes are in world space
            // and can be used for culling.
            Frustum = new BoundingFrustum(view * projection);
        }

        /// <summary>
        /// Resets the camera
        /// </summary>
        public virtual void Reset()
        {
            // Rebuilds the matrices from the current settings without any time step, the same work
            // Update does in this class.
            UpdateMatrices();
        }

       
        /// <summary>
        /// Allows the camera classes to update
        /// </summary>
        /// <param name="gameTime"></param>
        public virtual void Update(GameTime gameTime)
        {
            UpdateMatrices();
        }

        /// <summary>
        /// This is useful if you use offsets to get the camera into the proper position!
        /// </summary>
        protected virtual void UpdateWorldPositions()
        {
            
        }

        #endregion
    }
}
