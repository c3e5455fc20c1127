/*
 * Holds a single public float, theValue, behind an empty constructor.
 */
namespace LanlaNor
{
    public class ActionRandomValue
    {
        public float theValue;


        public ActionRandomValue()
        {
        }

    }
}
