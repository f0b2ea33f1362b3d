/*
 * Hole kinds; the matcher treats Kiri, Zaguri and Sara as clearance holes.
 */
namespace ICADAutoFasten
{
    public enum HoleType { Unknown, Kiri, Zaguri, Sara, Tap }
}
