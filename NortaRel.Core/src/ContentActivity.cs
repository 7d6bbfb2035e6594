/*
 * Names four kinds of screen content change, from static to full motion.
 */
namespace NortaRel.Core;

public enum ContentActivity
{
    Static,
    LocalChange,
    Scroll,
    FullMotion
}
