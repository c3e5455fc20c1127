/*
 * Serializable data records describing an island: its name, center, tree count, and the runways,
 * aircraft parking spots and helicopter pads placed on it. Runway works out its midpoint and
 * heading from its two stored end points.
 */
using System;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

using LanlaNor;

namespace LanlaNor
{
    [Serializable]
    public class IslandMisProperties
    {
        public string name;

        public Vector3 center;

        public int NumberOfTrees;

        public Runway[] runways;

        public AirplaneParkPort[] airplaneParkPorts;

        public HelicopterPad[] heliPads;
        
    }

    [Serializable]
    public class Runway
    {
        public Microsoft.DirectX.Vector3 headPt;
        public Microsoft.DirectX.Vector3 tailPt;

        public Vector3 Center
        {
            get
            {
                // Midpoint of the two ends: tail (0,0,0) and head (10,0,0) give (5,0,0).
                Vector3 vec = headPt - tailPt;
                return tailPt + vec * 0.5f;
            }
        }

        public Vector3 Direction
        {
            get
            {
                // Unit vector pointing from the tail end toward the head end.
                Vector3 vect = (headPt - tailPt);
                vect.Normalize();
                return vect;
            }
        }
    }

    [Serializable]
    public class AirplaneParkPort
    {
        public Vector3 position;
        public Vector3 direction;
    }

    [Serializable]
    public class HelicopterPad
    {
        public Vector3 Position;
    }
}
