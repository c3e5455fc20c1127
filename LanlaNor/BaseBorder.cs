/*
 * Declares an empty class with no fields or members.
 */
namespace LanlaNor {
    public class BaseBorder {
    }
}
