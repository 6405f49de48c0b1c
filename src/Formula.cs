using System;
using System.Collections.Generic;

namespace Renrozo.AttributeMatrix;
/// <summary>
/// The rules that turn a row's total C into what a patch applies, as the catalog's formula texts give them.
/// </summary>
public static class Formula
{
    /// <summary>×(1 + C/100), never below 0.</summary>
    public static float Increase(float c)=>Math.Max(0f,1f+c/100f);
    /// <summary>×max(0, 1 − C/100).</summary>
    public static float Remaining(float c)=>Math.Max(0f,1f-c/100f);
    /// <summary>The divisor of a cost or cast time: 1 + C/100.</summary>
    public static float Efficiency(float c)=>1f+c/100f;
    /// <summary>max(0, (0.25 + seconds) × (1 + percent/100)): +0.05 s and +20% give 0.36 s.</summary>
    public static float PeakWindow(float seconds,float percent)=>Math.Max(0f,(.25f+seconds)*(1f+percent/100f));
    /// <summary>min(20, 0.25 + C).</summary>
    public static float SecretRadius(float c)=>Math.Min(20f,.25f+c);
    /// <summary>The budget C/100 as gates of 50% plus the remainder: 75 gives 0.5 and 0.25.</summary>
    public static IEnumerable<double> LootGates(float c)
    {
        double budget=c/100.0;
        for(;budget>=.5;budget-=.5) yield return .5;
        if(budget>0) yield return budget;
    }
}
