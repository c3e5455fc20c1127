/*
 * Builds the starting layout of one flame step: where each particle of a layer starts, which way
 * it travels and curls, how far each layer moves, and how particles scatter. The constructor
 * stores every setting, seeds a random generator and then calls initializeData. The ball and plane
 * layouts each fix sourceSize, call InitializeCommonData to allocate the per-particle arrays, and
 * then fill them. A step built from a neighbour takes that neighbour's bend axis and, when the
 * particle counts match, copies its scatter instead of drawing new values.
 */
using System;
using System.Drawing;
using Microsoft.DirectX;

namespace LanlaNor
{
    public partial class FlameEffectCharacter : ParticleEffectCharacter
    {
        public partial class FlameEffectStep : EffectStep
        {
            public FlameEffectStep(EffectObject effectObject, int timeScaleReading, bool independent,
                int numGroups, int numParticlesPerGroup, float particleRadiusStart,
                float coneAngle, float curveAngle, float curveRate, int numCurves, float trnasparencyModifier,
                Color startColor, Color endColor,
                float flameLength, float moveSpeed, float lastingTime, float softStartTime, float softEndTime, float bendAngle, float bendRate, int numBends,
                float swingAngle, float swingRate, int numSwings,
                float sourceSqareRatio, float groupMingleRate, float gainIncreaseRate,
                bool isPlaneSource, bool isFlatSqare, float wallWidth,
                float blinkingStartTime, float blinkingLastingTime, float blinkingEndTime, float blinkingStrength, float blinkRestStride)
                : base(effectObject, timeScaleReading)
            {
                this.independent = independent;
                this.numGroups = numGroups;
                this.numParticlesPerGroup = numParticlesPerGroup;
                this.particleRadiusStart = particleRadiusStart;
                this.coneAngle = coneAngle;
                this.curveAngle = curveAngle;
                this.curveRate = curveRate;
                this.numCurves = numCurves;
                this.trnasparencyModifier = trnasparencyModifier;
                this.startColor = startColor;
                this.endColor = endColor;
                this.flameLength = flameLength;
                this.moveSpeed = moveSpeed;
                this.lastingTime = lastingTime;
                this.softStartTime = softStartTime;
                this.softEndTime = softEndTime;
                this.bendAngle = bendAngle;
                this.bendRate = bendRate;
                this.numBends = numBends;
                this.swingAngle = swingAngle;
                this.swingRate = swingRate;
                this.numSwings = numSwings;
                this.sourceSqareRatio = sourceSqareRatio;
                this.groupMingleRate = groupMingleRate;
                this.gainIncreaseRate = gainIncreaseRate;
                this.isPlaneSource = isPlaneSource;
                this.isFlatSqare = isFlatSqare;
                this.wallWidth = wallWidth;
                this.blinkingStartTime = blinkingStartTime;
                this.blinkingLastingTime = blinkingLastingTime;
                this.blinkingEndTime = blinkingEndTime;
                this.blinkingStrength = blinkingStrength;
                this.blinkRestStride = blinkRestStride;
                // unchecked lets the sum wrap instead of throwing when TickCount is near
                // int.MaxValue. Adding timeScaleReading gives steps built in the same tick
                // different seeds when their readings differ.
                this.random = new Random(unchecked(Environment.TickCount + timeScaleReading));
                this.settingOffSetPos = true;

                // Runs last because the layout code reads the fields assigned above.
                this.initializeData();
            }

            /// <summary>
            /// Ball source: the particles of a layer leave from a small ball (particleRadiusStart) at
            /// the emitter and fan out along +X in a cone of coneAngle, evenly round the axis.
            /// </summary>
            private void InitializeDataBallStyle(FlameEffectStep inheritedProperityStep)
            {
                this.sourceSize = this.particleRadiusStart;
                // Must come before the loop, because InitializeCommonData allocates the arrays the
                // loop writes into.
                InitializeCommonData(inheritedProperityStep);
                float halfCone = 0.5f * this.coneAngle;
                for (int j = 0; j < this.numParticlesPerGroup; j++)
                {
                    // Particles are spaced evenly around the X axis. For example, 4 particles get
                    // 0, pi/2, pi and 3pi/2, giving radials (0,1,0), (0,0,1), (0,-1,0) and
                    // (0,0,-1).
                    float aroundAxis = (float)(2 * Math.PI * j / this.numParticlesPerGroup);
                    Vector3 radial = new Vector3(0f, (float)Math.Cos(aroundAxis), (float)Math.Sin(aroundAxis));
                    this.spinAnglesStatic[j] = aroundAxis;
                    // A lone particle starts on the axis, because a ring of one particle would put
                    // it off centre.
                    this.particlePositionsStatic[j] = (this.numParticlesPerGroup > 1 ? this.sourceSize : 0f) * radial;
                    // The direction has unit length, since radial is a unit vector and cos² + sin²
                    // = 1. For example, coneAngle pi/2 gives (0.707, 0.707·cos, 0.707·sin), which
                    // is 45° off the axis.
                    this.particleDirs[j] = new Vector3((float)Math.Cos(halfCone), 0f, 0f) + (float)Math.Sin(halfCone) * radial;
                    this.spinDirs[j] = GetSpinDir(this.particleDirs[j], radial);
                }
            }

            /// <summary>
            /// Plane source: the particles of a layer leave from a grid over a rectangle (wallWidth
            /// wide, sourceSqareRatio high to wide) standing across +X, or lying flat in the XZ plane
            /// when isFlatSqare, and all move along +X.
            /// </summary>
            private void InitializeDataPlaneStyle(FlameEffectStep inheritedProperityStep)
            {
                // When wallWidth is zero or negative, the width falls back to one start radius per
                // particle.
                this.sourceSize = this.wallWidth > 0f ? this.wallWidth : this.particleRadiusStart * this.numParticlesPerGroup;
                InitializeCommonData(inheritedProperityStep);
                // Builds a near-square grid. For example, 10 particles give ceil(sqrt 10) = 4
                // columns and (10+3)/4 = 3 rows, leaving the last row part-filled. A count of 0
                // still gives 1×1, and the loop then runs zero times.
                int columns = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(this.numParticlesPerGroup)));
                int rows = Math.Max(1, (this.numParticlesPerGroup + columns - 1) / columns);
                for (int j = 0; j < this.numParticlesPerGroup; j++)
                {
                    // u and v run from -0.5 to 0.5, so the grid is centred on the emitter. For
                    // example, j = 5 with 4 columns and 3 rows gives u = 1/3 - 0.5 = -1/6 and v =
                    // 1/2 - 0.5 = 0.
                    float u = columns > 1 ? (j % columns) / (float)(columns - 1) - 0.5f : 0f;
                    float v = rows > 1 ? (j / columns) / (float)(rows - 1) - 0.5f : 0f;
                    float width = this.sourceSize;
                    float height = this.sourceSize * this.sourceSqareRatio;
                    // In the flat layout, v runs along X, the direction of travel, so the
                    // rectangle lies in the XZ plane.
                    Vector3 position = this.isFlatSqare ? new Vector3(v * height, 0f, u * width) : new Vector3(0f, v * height, u * width);
                    this.particlePositionsStatic[j] = position;
                    this.particleDirs[j] = new Vector3(1f, 0f, 0f);
                    // Measured like the ball's aroundAxis, with 0 along +Y and pi/2 along +Z.
                    this.spinAnglesStatic[j] = (float)Math.Atan2(position.Z, position.Y);
                    // A particle on the X axis has no way out from it, so +Y stands in for its
                    // radial.
                    Vector3 radial = position.Y == 0f && position.Z == 0f ? new Vector3(0f, 1f, 0f) : new Vector3(0f, position.Y, position.Z);
                    this.spinDirs[j] = GetSpinDir(this.particleDirs[j], radial);
                }
            }

            /// <summary>
            /// The per-particle arrays, the layer spacing (flameLength over the groups), the bend axis
            /// (across X, turned at random about X when the effect bends at random) and the scatter of
            /// each particle within its layer (groupMingleRate; random when the effect's particles are).
            /// A dependent step keeps its neighbour's scatter, so the particles do not jump between steps.
            /// </summary>
            private void InitializeCommonData(FlameEffectStep inheritedProperityStep)
            {
                // Falls back to a time-seeded generator when none is set, so the draws below
                // always have a source.
                if (this.random == null)
                {
                    this.random = new Random();
                }
                int n = this.numParticlesPerGroup;
                // Math.Max avoids dividing by zero groups. For example, flameLength 100 with 4
                // groups gives 25 per layer.
                this.groupIncreamentStart = this.flameLength / Math.Max(1, this.numGroups);
                this.particlePositionsStatic = new Vector3[n];
                this.particleDirs = new Vector3[n];
                this.spinDirs = new Vector3[n];
                this.spinAnglesStatic = new float[n];

                FlameEffect effect = this.parent as FlameEffect;
                // When the parent is not a FlameEffect, both random modes are on.
                bool randomBending = effect == null || effect.isRandomBending;
                bool randomParticles = effect == null || effect.isParticleRandomStyle;

                // The bend axis starts along +Z. A random turn about X keeps it in the YZ plane,
                // so it always stays across the flame's X axis.
                this.bendSpinDir = new Vector3(0f, 0f, 1f);
                if (inheritedProperityStep != null)
                {
                    this.bendSpinDir = inheritedProperityStep.bendSpinDir;
                }
                else if (randomBending)
                {
                    this.bendSpinDir = Vector3.TransformNormal(this.bendSpinDir, Matrix.RotationX((float)(this.random.NextDouble() * 2 * Math.PI)));
                }

                // Copies only when the neighbour's offsets exist and match this particle count;
                // otherwise fresh offsets are made. Cloning the value-type arrays keeps later
                // changes in one step from reaching the other.
                if (inheritedProperityStep != null && inheritedProperityStep.vPosOffSets != null && inheritedProperityStep.vPosOffSets.Length == n)
                {
                    this.positionOffSets = (float[])inheritedProperityStep.positionOffSets.Clone();
                    this.vPosOffSets = (Vector3[])inheritedProperityStep.vPosOffSets.Clone();
                    // Returns early because the offsets are already set, and the bend axis was
                    // settled above.
                    return;
                }
                this.positionOffSets = new float[n];
                this.vPosOffSets = new Vector3[n];
                for (int j = 0; j < n; j++)
                {
                    // In even mode, amount spreads from 0 to 1 across the particles, and a single
                    // particle gets 0.
                    float amount = randomParticles ? (float)this.random.NextDouble() : (n > 1 ? j / (float)(n - 1) : 0f);
                    float angle = randomParticles ? (float)(this.random.NextDouble() * 2 * Math.PI) : (float)(2 * Math.PI * j / n);
                    // The offset is at most a quarter of groupMingleRate. For example, rate 2 with
                    // amount 0.5 gives 0.25.
                    this.positionOffSets[j] = 0.25f * this.groupMingleRate * amount;
                    // The offset points in the YZ plane, so the scatter stays across the flame
                    // axis and never along it.
                    this.vPosOffSets[j] = this.positionOffSets[j] * new Vector3(0f, (float)Math.Cos(angle), (float)Math.Sin(angle));
                }
            }

            /// <summary>The axis a particle curls about: across its direction and its way out from the axis.</summary>
            private static Vector3 GetSpinDir(Vector3 particleDir, Vector3 radial)
            {
                Vector3 spinDir = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(particleDir, radial);
                // Falls back to +Z when the two vectors are aligned or one is zero, since their
                // cross product then gives no axis.
                return spinDir == Vector3.Empty ? new Vector3(0f, 0f, 1f) : spinDir;
            }
        }
    }
}
