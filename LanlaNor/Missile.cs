/*
 * Models one missile shot: its flight, its ground impact, the explosion that follows, and the
 * firing and explosion sounds. Each frame, MoveToNewPosition advances the missile, detects ground
 * contact and drives the explosion update. Render draws the tail while the missile flies and the
 * explosion after impact, and PlaySound starts any pending sounds. Flags such as isOutofSight,
 * isHitGround, isExplosionCompleted and isExploded carry state between these calls. Render clears
 * the hit and fired flags once the explosion finishes, returning the missile to an unfired state.
 */
using System;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectSound;
using Microsoft.DirectX.Direct3DX;
using Microsoft.DirectX;
using System.Collections;
using Microsoft.Win32;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;

namespace LanlaNor
{
    public partial class Missile
    {

        private float eyeViewAngle = Geometry.DegreeToRadian(10.0f);
        private float maxTurnAngle = Geometry.DegreeToRadian(1f);
        private float accuracy = 300;
        /// <summary>
        /// Flight time limit, compared with appTime - fireTime in MoveToNewPosition.
        /// </summary>
        private float range = 5.0f;

        public bool isFired = false;
        private bool isFirstTimeRendering = false;
        public bool isOutofSight = true;
        public bool isHitGround = false;
        private bool hasMarkedLand = false;

        public float fireTime = 0.0f;
        public float appTime = 0.0f;

        private float size = 40.0f;
        private float tailLength = 2800f;
        /// <summary>
        /// The constructor replaces this with its My3DUtil.KMPH2CMPS conversion, which is the
        /// distance per time unit used to move the missile.
        /// </summary>
        private float speed = 3600f;

        public bool isFiring = false;
        private bool isExploded = false;

        public Vector3 direction;
        public Vector3 position;

        protected Buffer3D soundBuffer3DFiring;
        protected SecondaryBuffer soundBufferFiring;
        public Buffer3D soundBuffer3DExplosion;
        public SecondaryBuffer soundBufferExplosion;

        protected string soundFileFiring = Application.StartupPath + @"\Media\Sound\missilefiringsound.wav";
        protected string soundFileExplosion = Application.StartupPath + @"\Media\Sound\EXPLODE_1.wav";
        public bool isExplosionCompleted = true;
        private Explosion explosion;

        private Missiles missilesContainer;

        public Aircraft target = null;

        public Missile(Missiles missilesContainer)
        {
            this.missilesContainer = missilesContainer;
            this.speed = My3DUtil.KMPH2CMPS(speed);

            // The explosion shares the particle system of the owning aircraft container.
            explosion = new Explosion(missilesContainer.aircraft.graphicWindow, missilesContainer.aircraft.aircraftsContainer.particles, true);
        }


        public void InitializeDeviceObjects(Microsoft.DirectX.Direct3D.Device graphicDevice, Microsoft.DirectX.DirectSound.Device soundDevice)
        {

            BufferDescription bufferDescription = new BufferDescription();
            bufferDescription.Control3D = true;
            // Clones the shared firing and explosion buffers (entries 0 and 3) so this missile
            // plays its own copies. Head-relative mode makes the positions set in PlaySound
            // relative to the listener.
            soundBufferFiring = Aircrafts.soundsContainer.misSoundBuffers[0].Clone(soundDevice);
            soundBuffer3DFiring = new Buffer3D(soundBufferFiring);
            Buffer3DSettings settings = soundBuffer3DFiring.AllParameters;
            settings.Mode = Mode3D.HeadRelative;
            soundBuffer3DFiring.AllParameters = settings;

            bufferDescription = new BufferDescription();
            bufferDescription.Control3D = true;
            soundBufferExplosion = Aircrafts.soundsContainer.misSoundBuffers[3].Clone(soundDevice);
            soundBuffer3DExplosion = new Buffer3D(soundBufferExplosion);
            settings = soundBuffer3DExplosion.AllParameters;
            settings.Mode = Mode3D.HeadRelative;
            soundBuffer3DExplosion.AllParameters = settings;
        }

        public void MoveToNewPosition(float appTime, Aircrafts aircrafts)
        {
            //find eyeview or when will be out of sight
            if (!isOutofSight)
            {
                Vector3 directionCurrent = -1.0f * direction;
                Vector3 posOld = position;
                // The step length is speed times the time since the previous call, because
                // this.appTime still holds the previous frame's time until the end of this method.
                float sizeD = speed * (appTime - this.appTime);
                // Past the range time the missile is marked out of sight, but this frame's step
                // still happens.
                if (appTime - fireTime > this.range)
                {
                    isOutofSight = true;
                }

                Vector3 posNew = posOld + sizeD * directionCurrent;

                // The missile has hit the ground once its new height is below the ground height
                // the window reports at that point.
                if ((posNew.Y - ((AbstractGraphicWindow)this.missilesContainer.aircraft.aircraftsContainer.graphicWindow).GroundHeightField(posNew.X, posNew.Y, posNew.Z).height) < 0)
                {
                    isOutofSight = true;
                    isHitGround = true;
                    this.isExplosionCompleted = false;
                    ArrayList FullPhisicalPoints = ((AbstractGraphicWindow)this.missilesContainer.aircraft.graphicWindow).GetSurfaceProjectTargetPoints(1000f,  posNew, direction, true, false);
                    if (FullPhisicalPoints.Count > 0)
                    {
                        float hitLimit = System.Single.MinValue;
                        // position still holds posOld here, so this is the length of the current
                        // step, and hitLimit ends as the farthest surface point lying within that
                        // step from posNew.
                        float missileToeyeRange = (posNew - position).Length();
                        foreach (FullPhisicalPoint fullPhisPoint in FullPhisicalPoints)
                        {
                            Vector3 colPoint = fullPhisPoint.position;
                            float colRange = (posNew - colPoint).Length();

                            if ((hitLimit < colRange) && (colRange < missileToeyeRange))
                            {
                                hitLimit = colRange;
                            }
                        }
                    }
                    else
                    {
                        // With no surface point found, the missile moves to posNew; otherwise it
                        // stays at its old position for the explosion.
                        position = posNew;
                    }
                }
                if (!isHitGround)
                {
                    position = posNew;
                    // Target checks run only on a step that did not hit the ground, and they
                    // receive the position from before the step.
                    CheckTargets(appTime, aircrafts, posOld);
                }
            }
            else
            {
                // Makes Render skip one frame the next time the missile is in flight.
                isFirstTimeRendering = true;
            }

            if ((this.isHitGround) && (!isExplosionCompleted))
            {
                // The ground texture is marked once, on the first update that returns true,
                // guarded by hasMarkedLand.
                if(explosion.Update(this.position, appTime))
                {
                    if (!hasMarkedLand)
                    {
                        this.missilesContainer.aircraft.aircraftsContainer.graphicWindow.MarkTexture(position.X, position.Z, false);
                        hasMarkedLand = true;
                    }
                }
            }
            // Stored last so the next call measures its step from this frame.
            this.appTime = appTime;
        }


        public void Render(Microsoft.DirectX.Direct3D.Device graphicDevice, Matrix matView, Matrix matProj, Vector3 vEyePt,  Vector3 vLookAtPt)
        {
            if ((this.isHitGround) && (!isExplosionCompleted))
            {
                // Once the explosion reports completion, every hit flag is reset so the missile
                // can be fired and explode again.
                isExplosionCompleted = explosion.Render(graphicDevice, appTime, vEyePt, vLookAtPt);
                if (this.isExplosionCompleted)
                {
                    this.isHitGround = false;
                    this.isFired = false;
                    this.isExploded = false;
                    this.hasMarkedLand = false;
                }
            }
            if ((!isOutofSight) && (appTime - fireTime > 0))
            {
                if (!this.isFirstTimeRendering)
                {
                    Vector3 viewDirection = ((AbstractGraphicWindow)this.missilesContainer.aircraft.graphicWindow).vEyeLookAtPt -
                        ((AbstractGraphicWindow)this.missilesContainer.aircraft.graphicWindow).vEyePt;
                    viewDirection.Normalize();
                    Vector3 tmpVector = this.position - vEyePt;
                    float viewAngle = My3DUtil.GetAngleBetweenTwoVectors(tmpVector, viewDirection,
                        My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(tmpVector, viewDirection));
                    float viewDistance = Vector3.Dot(tmpVector, viewDirection);
                    // The tail is drawn only when the missile lies within the window's view angle
                    // of the line of sight and more than one unit in front of the eye along it.
                    if ((viewAngle < ((AbstractGraphicWindow)this.missilesContainer.aircraft.graphicWindow).eyeViewAngle) && (viewDistance > 1) )
                    {
                        Matrix Mvectortranslation = Matrix.Translation(position.X, position.Y , position.Z);

                        Vector3 currentDirection = new Vector3(0.0f, 0.0f, 1.0f);
                        // Rotates the model's +z axis onto direction, then moves it to position.
                        Matrix matworld = My3DUtil.GetNewMatrixAfterOldVectorSpinned(currentDirection, direction, Matrix.Identity);
                        Matrix matWorldStart = matworld * Mvectortranslation;

                        this.missilesContainer.aircraft.aircraftsContainer.blurMeshes.Render(1, this.tailLength, matWorldStart, matView, matProj, vEyePt, size, true, Vector3.Empty);
                    }
                }
                else
                {
                    this.isFirstTimeRendering = false;
                }
            }
        }

        public void PlaySound(Vector3 vEyePosition, float yAngle, float zAngle, float xAngle)
        {
            // isExploded limits the explosion sound to once per hit, and Render clears it when the
            // explosion finishes.
            if ((this.isHitGround) && (!this.isExploded))
            {
                this.isExploded = true;
                Vector3 vRelatedEyePos = My3DUtil.GetRelatedVector(this.position - vEyePosition, yAngle, zAngle, xAngle);
                Vector3 vVelocity = new Vector3();

                Buffer3DSettings settings = this.soundBuffer3DExplosion.AllParameters;
                settings.Mode = Mode3D.HeadRelative;
                // Eye-relative offsets are scaled down into sound space: a source 30000 units away
                // lands at 2 units here, but at about 8.6 for the firing sound, which divides by
                // 3500.
                settings.Position = new Vector3(vRelatedEyePos.X / 15000.0f, vRelatedEyePos.Y / 15000.0f, vRelatedEyePos.Z / 15000.0f);
                // Zero velocity, so no Doppler shift is applied.
                settings.Velocity = vVelocity;
                this.soundBuffer3DExplosion.AllParameters = settings;
                this.soundBufferExplosion.Play(0, BufferPlayFlags.Default);
            }
            if (isFiring)
            {
                // isFiring is a one-shot request, cleared as soon as the firing sound starts.
                isFiring = false;
                Vector3 vRelatedEyePos = My3DUtil.GetRelatedVector(this.position - vEyePosition, yAngle, zAngle, xAngle);
                Vector3 vVelocity = new Vector3();

                Buffer3DSettings settings = this.soundBuffer3DFiring.AllParameters;
                settings.Mode = Mode3D.HeadRelative;
                settings.Position = new Vector3(vRelatedEyePos.X / 3500.0f, vRelatedEyePos.Y / 3500.0f, vRelatedEyePos.Z / 3500.0f);
                settings.Velocity = vVelocity;
                this.soundBuffer3DFiring.AllParameters = settings;
                soundBufferFiring.Play(0, BufferPlayFlags.Default);
            }

        }

        public void Dispose()
        {
            soundBuffer3DExplosion.Dispose();
            soundBufferExplosion.Dispose();

            soundBuffer3DFiring.Dispose();
            soundBufferFiring.Dispose();
        }
    }
}
