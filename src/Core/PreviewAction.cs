/*
 * Three preview actions, as plain enum values with no logic attached.
 */
namespace InstaPort.Core {
    public enum PreviewAction { Render, Hold, Hide }
}
