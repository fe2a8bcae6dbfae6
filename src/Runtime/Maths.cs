using System;

// World positions travel as fixed point, Scale steps to a world unit
public static class Maths
{
    const float Scale = 1000.0f;

    public static float IntToWorldFloat(uint value)
    {
        return value / Scale;
    }

    public static uint WorldFloatToInt(float value)
    {
        // Rounds to a thousandth: 1.2346 becomes 1235, read back as 1.235.
        return (uint)MathF.Round(value * Scale);
    }
}
