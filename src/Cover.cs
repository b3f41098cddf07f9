/*
 * A plain value type holding five floats and one int, with no behaviour.
 */
namespace DoubleBed;

internal struct Cover
{
    public float CentreX;
    public float TopZ;
    public float FootZ;
    public int TuckSide;
    public float TuckX;
    public float Lift;
}
