/*
 * A smooth group for one vertex: the polygons whose corners share smoothing there, plus a normal
 * and an index that this code stores but never computes. Every polygon edit builds a new polys
 * array instead of changing the old one in place. A reference to the earlier array therefore keeps
 * its contents, and polys is never null through these helpers. The Convert pair moves between
 * ArrayList and typed arrays for BaseVertex's group helpers.
 */
using System;
using System.Collections;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
    public class VertexSmoothGroup
    {
        public BasePolygon[] polys = new BasePolygon[] { };

        public Vector3 normal;

        public int index;




        /// <summary>
        /// A null list gives an empty array, and an element that is not a VertexSmoothGroup throws
        /// InvalidCastException.
        /// </summary>
        public static VertexSmoothGroup[] Convert(ArrayList vsgs)
        {
            if (vsgs == null)
            {
                vsgs = new ArrayList();
            }
            VertexSmoothGroup[] vs = new VertexSmoothGroup[vsgs.Count];
            for (int i = 0; i < vsgs.Count; i++)
            {
                vs[i] = (VertexSmoothGroup)vsgs[i];
            }

            return vs;
        }
        public static ArrayList Convert(VertexSmoothGroup[] vsgs)
        {
            if (vsgs == null)
            {
                vsgs = new VertexSmoothGroup[] { };
            }
            ArrayList list = new ArrayList();
            foreach (object obj in vsgs)
            {
                list.Add(obj);
            }

            return list;
        }



        public static bool Contains(VertexSmoothGroup vsg, VertexSmoothGroup[] vsgs)
        {
            for (int i = 0; i < vsgs.Length; i++)
            {
                if (vsgs[i] == vsg)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Returns -1 when vsg is absent.
        /// </summary>
        public static int IndexOf(VertexSmoothGroup vsg, VertexSmoothGroup[] vsgs)
        {
            for (int i = 0; i < vsgs.Length; i++)
            {
                if (vsgs[i] == vsg)
                {
                    return i;
                }
            }
            return -1;
        }

        public static void AddPolygon(VertexSmoothGroup vsg, BasePolygon poly)
        {
            BasePolygon[] newPolys = new BasePolygon[vsg.polys.Length + 1];
            for (int i = 0; i < vsg.polys.Length; i++)
            {
                newPolys[i] = vsg.polys[i];
            }
            newPolys[newPolys.Length - 1] = poly;
            vsg.polys = newPolys;
        }
        /// <summary>
        /// Appends without checking for polygons that are already present.
        /// </summary>
        public static void AddPolygons(VertexSmoothGroup vsg, ArrayList polysIn)
        {
            ArrayList newList = new ArrayList();
            foreach (object obj in vsg.polys)
            {
                newList.Add(obj);
            }
            foreach (object obj in polysIn)
            {
                newList.Add(obj);
            }

            vsg.polys = BasePolygon.Convert(newList);
        }
        public static void AddPolygons(VertexSmoothGroup vsg, BasePolygon[] polysIn)
        {
            ArrayList newList = new ArrayList();
            foreach (object obj in vsg.polys)
            {
                newList.Add(obj);
            }
            foreach (object obj in polysIn)
            {
                newList.Add(obj);
            }

            vsg.polys = BasePolygon.Convert(newList);
        }
        /// <summary>
        /// Removes only the first occurrence of poly, because of the !found test. With no match,
        /// the array is left as it is. Example: [p, q, p] minus p gives [q, p].
        /// </summary>
        public static void RemovePolygon(VertexSmoothGroup vsg, BasePolygon poly)
        {
            if (vsg.polys.Length > 0)
            {
                BasePolygon[] newPolys = new BasePolygon[vsg.polys.Length - 1];

                bool found = false;
                for (int i = 0; i < vsg.polys.Length; i++)
                {
                    if (!found && vsg.polys[i] == poly)
                    {
                        found = true;
                        continue;
                    }
                    else if (found)
                    {
                        newPolys[i - 1] = vsg.polys[i];
                    }
                    else
                    {
                        if (i < newPolys.Length)
                        {
                            newPolys[i] = vsg.polys[i];
                        }
                    }
                }

                if (found)
                {
                    vsg.polys = newPolys;
                }
            }
        }
        /// <summary>
        /// Each entry in polysIn removes one matching occurrence, and entries that are not present
        /// are ignored.
        /// </summary>
        public static void RemovePolygons(VertexSmoothGroup vsg, ArrayList polysIn)
        {
            ArrayList newList = new ArrayList();
            foreach (object obj in vsg.polys)
            {
                newList.Add(obj);
            }
            foreach (object obj in polysIn)
            {
                newList.Remove(obj);
            }

            vsg.polys = BasePolygon.Convert(newList);
        }
        public static void RemovePolygons(VertexSmoothGroup vsg, BasePolygon[] polysIn)
        {
            ArrayList newList = new ArrayList();
            foreach (object obj in vsg.polys)
            {
                newList.Add(obj);
            }
            foreach (object obj in polysIn)
            {
                newList.Remove(obj);
            }

            vsg.polys = BasePolygon.Convert(newList);
        }
        public static void ClearPolygons(VertexSmoothGroup vsg)
        {
            vsg.polys = new BasePolygon[] { };
        }

        /// <summary>
        /// Copies normal and builds a new polys array holding the same polygon objects. index is
        /// not copied and stays 0.
        /// </summary>
        public static VertexSmoothGroup Clone(VertexSmoothGroup sourceGroup)
        {
            VertexSmoothGroup newgroup = new VertexSmoothGroup();
            newgroup.normal = sourceGroup.normal;
            VertexSmoothGroup.AddPolygons(newgroup, sourceGroup.polys);
            return newgroup;
        }

    }

}
