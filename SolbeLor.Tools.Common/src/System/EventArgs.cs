namespace System;

/// <summary>
/// Generic event arguments containing additional data, can be used by an event.
/// </summary>
/// <typeparam name="T">Type of the variable</typeparam>
public class EventArgs<T>(T value) : EventArgs
{
   /// <summary>
   /// Gets value associated with the event.
   /// </summary>
   public T Value { get; private set; } = value;
}

/// <summary>
/// Generic event arguments containing additional data, can be used by an event.
/// </summary>
/// <typeparam name="T">Type of the variable</typeparam>
public class HandleableEventArgs<T>(T value) : EventArgs<T>(value)
{
   /// <summary>
   /// Gets or sets a value indicating whether is handled.
   /// </summary>
   public bool IsHandled { get; set; } = false;
}

/// <summary>
/// Represents a value change in a typesafe event argument manner.
/// </summary>
/// <typeparam name="T">Typesafe value type</typeparam>
public class ValueChangedEventArgs<T>(T newValue, T oldValue) : EventArgs
{
   /// <summary>
   /// Gets the new value.
   /// </summary>
   /// <value>The new value.</value>
   public T NewValue { get; private set; } = newValue;

   /// <summary>
   /// Gets the old value.
   /// </summary>
   /// <value>The old value.</value>
   public T OldValue { get; private set; } = oldValue;
}

/// <summary>
/// Extension methods for the <see cref="double" /> number class.
/// </summary>
public static class MathExtensions
{
   /// <summary>
   ///   Calculates value in decibels (dB).
   /// </summary>
   /// <param name="magnitude">Magnitude of the number</param>
   public static double ToDB(this double magnitude)
   {
      // Zero and negative magnitudes have no real logarithm, so NaN is returned instead of
      // negative infinity or an exception.
      if (magnitude is <= 0)
         return double.NaN;

      // Amplitude convention (20·log10), not power (10·log10). Example: magnitude 10 gives 20 dB,
      // 0.5 gives about -6.02 dB.
      return 20 * Math.Log10(magnitude);
   }

   /// <summary>
   ///   Calculates magnitude from decibels (dB).
   /// </summary>
   /// <param name="dB">Number in dB to convert</param>
   public static double ToMagnitude(this double dB)
   {
      // Inverse of ToDB, so 20 dB gives 10 and -6.02 dB about 0.5; NaN input yields NaN.
      return Math.Pow(10, dB / 20);
   }

   /// <summary>
   ///   Convert angle from degrees to radians
   /// </summary>
   /// <param name="angle">Angle in degrees to convert</param>
   /// <returns>Angle in radians</returns>
   public static double ToRadian(this double angle)
   {
      // Example: 180 degrees gives π, 90 degrees about 1.5708.
      return Math.PI * angle / 180.0;
   }

   /// <summary>
   ///  Convert angle from radians to degrees
   /// </summary>
   /// <param name="angle">Angle in radians to convert</param>
   /// <returns>Angle in degrees</returns>
   public static double ToDegree(this double angle)
   {
      // Example: π radians gives 180 degrees.
      return angle * (180.0 / Math.PI);
   }

   /// <summary>
   ///   Compares the two values if the first value is lower than the second value.
   /// </summary>
   public static bool IsLowerThan(this double value, double limit)
   {
      // A NaN value counts as beyond the limit, so a missing reading (such as ToDB of zero) fails
      // the check rather than passing silently.
      return double.IsNaN(value) || (value < limit);
   }

   /// <summary>
   ///   Compares the two values if the first value is higher than the second value.
   /// </summary>
   public static bool IsHigherThan(this double value, double limit)
   {
      // Same as IsLowerThan: NaN always reports true, so missing data trips the threshold.
      return double.IsNaN(value) || (value > limit);
   }
}
