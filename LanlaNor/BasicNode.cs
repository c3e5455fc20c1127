/*
 * Links nodes into a tree through parent, first-child and previous/next sibling pointers, and
 * provides Sort, which decides whether one node comes before another in that tree and, when it
 * does not, swaps sibling subtrees so that it does. Sort records each node's path from the root
 * and lifts both nodes to the same depth. It then climbs until the two ancestors share a parent,
 * and compares or swaps them within that sibling list. Sort only rewires the link fields of the
 * two swapped siblings, their neighbours and possibly the parent's FirstChildNode.
 */
namespace LanlaNor
{
	/// <summary>
	/// BasicNode 的摘要说明。
	/// </summary>
	public class BasicNode
	{
		// Properties
		public BasicNode ParentNode;
		/// <summary>
		/// Head of this node's child list; Sort replaces it when it moves a node to the front of
		/// its parent's children.
		/// </summary>
		public BasicNode FirstChildNode;
		public BasicNode PrevNode;
		public BasicNode NextNode;

		// Methods

        public static bool Sort(BasicNode leftNode, BasicNode rightNode, ref bool reordered)
        {
            // Identical nodes return false and leave reordered untouched; reordered is only ever
            // set to true, so callers must clear it beforehand.
            if (leftNode != rightNode)
            {
                // Find depth from root to leftNode.
                System.Collections.ArrayList leftDepthRecord = new System.Collections.ArrayList();
                leftDepthRecord.Add(leftNode);
                BasicNode tempNode = leftNode;
                while (tempNode.ParentNode != null)
                {
                    leftDepthRecord.Add(tempNode.ParentNode);
                    tempNode = tempNode.ParentNode;
                }
                // Reverses the leaf-to-root list so index 0 is the root and the last index is
                // leftNode; Count is the node's depth plus one.
                System.Collections.ArrayList temp = new System.Collections.ArrayList();
                for (int i = leftDepthRecord.Count - 1; i > -1; i--)
                {
                    temp.Add(leftDepthRecord[i]);
                }
                leftDepthRecord = temp;


                // Find depth from root to rightNode.
                System.Collections.ArrayList rightDepthRecord = new System.Collections.ArrayList();
                rightDepthRecord.Add(rightNode);
                tempNode = rightNode;
                while (tempNode.ParentNode != null)
                {
                    rightDepthRecord.Add(tempNode.ParentNode);
                    tempNode = tempNode.ParentNode;
                }
                System.Collections.ArrayList temp2 = new System.Collections.ArrayList();
                for (int j = rightDepthRecord.Count - 1; j > -1; j--)
                {
                    temp2.Add(rightDepthRecord[j]);
                }
                rightDepthRecord = temp2;
                // Picks each node's ancestor at the shallower node's depth. Example: left path
                // R,A,A1 and right path R,B give minspot 1, so A and B are compared.
                int minspot = System.Math.Min(leftDepthRecord.Count - 1, rightDepthRecord.Count - 1);
                BasicNode leftSiblingNode = (BasicNode)leftDepthRecord[minspot];
                BasicNode rightSiblingNode = (BasicNode)rightDepthRecord[minspot];

                while (leftSiblingNode != null)
                {
                    // Climbs both ancestors in step until they are siblings under one parent, or
                    // both roots; equal depth means a null parent on one side implies a null
                    // parent on the other.
                    if ((leftSiblingNode.ParentNode == null) || (leftSiblingNode.ParentNode == rightSiblingNode.ParentNode))
                    {
                        if (leftSiblingNode != rightSiblingNode)
                        {
                            bool leftFoundBefore = false;
                            // Right found after left: the nodes are already in order, so the
                            // method returns true without changes.
                            for (BasicNode thisSibling = leftSiblingNode; thisSibling.NextNode != null; thisSibling = thisSibling.NextNode)
                            {
                                if (thisSibling.NextNode == rightSiblingNode)
                                {
                                    return true;
                                }
                            }
                            // Walking backward from the left sibling; not finding the right one
                            // means the two nodes share no sibling list.
                            BasicNode backSibling = leftSiblingNode.PrevNode;
                            while (backSibling != null && backSibling != rightSiblingNode)
                            {
                                backSibling = backSibling.PrevNode;
                            }
                            if (backSibling == null)
                            {
                                return false;
                            }
                            // leftFoundBefore is never set, so this branch always runs once the
                            // right sibling is found before the left one.
                            if (!leftFoundBefore)
                            {
                                // Right sits before left, so the two siblings trade places,
                                // carrying their whole subtrees. Example: R's children A,B with
                                // left B and right A1 under A: B becomes R's first child and A
                                // follows it.
                                reordered = true;

                                BasicNode leftPrevNode = leftSiblingNode.PrevNode;
                                BasicNode leftNextNode = leftSiblingNode.NextNode;
                                BasicNode rightPrevNode = rightSiblingNode.PrevNode;
                                BasicNode rightNextNode = rightSiblingNode.NextNode;
                                // Adjacent case (right directly before left): the two point at
                                // each other; the general branch below would link each node to
                                // itself here.
                                if (rightNextNode == leftSiblingNode)
                                {
                                    leftSiblingNode.NextNode = rightSiblingNode;
                                    rightSiblingNode.PrevNode = leftSiblingNode;
                                    rightSiblingNode.PrevNode = leftSiblingNode;
                                    leftSiblingNode.NextNode = rightSiblingNode;
                                }
                                else
                                {
                                    // Non-adjacent case: leftPrev and rightNext both exist because
                                    // at least one node lies between right and left.
                                    leftSiblingNode.NextNode = rightNextNode;
                                    rightNextNode.PrevNode = leftSiblingNode;
                                    rightSiblingNode.PrevNode = leftPrevNode;
                                    leftPrevNode.NextNode = rightSiblingNode;
                                }
                                leftSiblingNode.PrevNode = rightPrevNode;
                                // When right was first in the list, left takes over the parent's
                                // FirstChildNode; a root-level list has no parent to update.
                                if (rightPrevNode == null)
                                {
                                    if (leftSiblingNode.ParentNode != null)
                                    {
                                        leftSiblingNode.ParentNode.FirstChildNode = leftSiblingNode;
                                    }
                                }
                                else
                                {
                                    rightPrevNode.NextNode = leftSiblingNode;
                                }
                                rightSiblingNode.NextNode = leftNextNode;
                                if (leftNextNode != null)
                                {
                                    leftNextNode.PrevNode = rightSiblingNode;
                                }
                            }
                            return true;
                        }
                        // Same ancestor means one node is an ancestor of the other: true if left
                        // is the ancestor, otherwise the climb continues past the root and the
                        // method ends with false.
                        if (leftDepthRecord.Count < rightDepthRecord.Count)
                        {
                            return true;
                        }
                    }
                    leftSiblingNode = leftSiblingNode.ParentNode;
                    rightSiblingNode = rightSiblingNode.ParentNode;

                }
            }
            return false;
        }
    }

}
