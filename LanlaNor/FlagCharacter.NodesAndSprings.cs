namespace LanlaNor
{
    using System;
    using System.Collections;
    using Microsoft.DirectX;
    using Microsoft.DirectX.Direct3D;

    public partial class FlagCharacter : Character
    {
        /// <summary>
        /// Builds the cloth: a grid of square cells, width wide along +Z (the columns) and
        /// width * heightWidthRatio high along the pole, the local X axis from the origin (the
        /// rows, so their count follows the ratio), the top row at X = height. The nodes on the pole
        /// (or, when not fixed on the side, along the top row) are pinned: the whole line, its two
        /// ends or its first node, by the fixed flags. Springs join each node to its neighbours
        /// across, down and diagonally, and to the next but one across and down. The vertex and
        /// index buffers are made when there are none yet, or anew for a clone.
        /// </summary>
        private void CreateFlagNodesAndSprings(bool forClone)
        {
            heightWidthRatio = Math.Max(minHeightWidthRatio, Math.Min(maxHeightWidthRatio, heightWidthRatio));
            height = width * heightWidthRatio;
            num_columns = Math.Max(1, num_columns);
            num_rows = Math.Max(1, (int)Math.Round(num_columns * heightWidthRatio));
            num_nodes = (num_rows + 1) * (num_columns + 1);
            num_faces = 2 * num_rows * num_columns;

            nodes = new Node[num_rows + 1, num_columns + 1];
            for (int i = 0; i <= num_rows; i++)
            {
                for (int j = 0; j <= num_columns; j++)
                {
                    nodes[i, j] = new Node(mass, i, j, i * (num_columns + 1) + j, IsPinnedNode(i, j));
                    nodes[i, j].position = new Vector3(height * (num_rows - i) / num_rows, 0f, width * j / num_columns);
                    nodes[i, j].positionSave = nodes[i, j].position;
                    nodes[i, j].normal = new Vector3(0f, 1f, 0f);
                }
            }

            ArrayList springList = new ArrayList();
            for (int i = 0; i <= num_rows; i++)
            {
                for (int j = 0; j <= num_columns; j++)
                {
                    AddSpring(springList, i, j, i, j + 1);
                    AddSpring(springList, i, j, i + 1, j);
                    AddSpring(springList, i, j, i + 1, j + 1);
                    AddSpring(springList, i, j + 1, i + 1, j);
                    AddSpring(springList, i, j, i, j + 2);
                    AddSpring(springList, i, j, i + 2, j);
                }
            }
            springs = (Spring[])springList.ToArray(typeof(Spring));
            num_springs = springs.Length;
            flagSpeedInLocalSpaceSave = Vector3.Empty;
            m_vertices = new ClothVertex[num_nodes];

            if ((forClone || m_VB == null) && graphicWindow != null && device != null)
            {
                m_VB = new VertexBuffer(typeof(ClothVertex), num_nodes, device, Usage.WriteOnly, ClothVertex.Format, Pool.Default);
                m_VB.Created += new EventHandler(PopulateBuffer);
                PopulateBuffer(m_VB, null);
                m_IB = new IndexBuffer(typeof(short), num_faces * 3, device, Usage.WriteOnly, Pool.Managed);
                indices = new short[3 * num_faces];
                m_IB.Created += new EventHandler(PopulateIndexBuffer);
                PopulateIndexBuffer(m_IB, null);
            }
        }

        private bool IsPinnedNode(int row, int column)
        {
            // Along the pole the line runs down the rows at column 0; otherwise along the top row.
            int along = fixedOnSideFlag ? row : column;
            int across = fixedOnSideFlag ? column : row;
            int lineEnd = fixedOnSideFlag ? num_rows : num_columns;
            if (across != 0)
            {
                return false;
            }
            if (fixedWholeLineFlag)
            {
                return true;
            }
            if (fixedTwoPointFlag)
            {
                return along == 0 || along == lineEnd;
            }
            if (fixedOnePointFlag)
            {
                return along == 0;
            }
            return true;
        }

        private void AddSpring(ArrayList springList, int row1, int column1, int row2, int column2)
        {
            if (row1 > num_rows || column1 > num_columns || row2 > num_rows || column2 > num_columns)
            {
                return;
            }
            Spring spring = new Spring();
            spring.node1.row = row1;
            spring.node1.column = column1;
            spring.node2.row = row2;
            spring.node2.column = column2;
            spring.spring_constant = spring_tension;
            spring.damping = damping;
            spring.length = (nodes[row1, column1].position - nodes[row2, column2].position).Length();
            springList.Add(spring);
        }

        private partial struct Node
        {
            /// <summary>
            /// A node at rest at its place in the grid (row, column, vertex index; the grid keeps the
            /// place, the node only its state). A pinned node never moves (no inverse mass).
            /// </summary>
            public Node(float mass, int row, int column, int index, bool constrained)
            {
                this.mass = mass;
                this.inverse_mass = (constrained || mass == 0f) ? 0f : 1f / mass;
                this.constrained = constrained;
                this.draging = true;
                this.position = Vector3.Empty;
                this.positionSave = Vector3.Empty;
                this.normal = Vector3.Empty;
                this.velocity = Vector3.Empty;
                this.acceleration = Vector3.Empty;
                this.force = Vector3.Empty;
            }
        }
    }
}
