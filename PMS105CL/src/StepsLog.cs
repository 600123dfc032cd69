/*
 * Stores each step number 0–49 at its own index, tracks the highest step seen, and formats the
 * range through Extensions.Join.
 */
namespace PMS105CL
{
  public class StepsLog
  {
    private int[] steps = new int[50];
    private int last;

    public void Clear() => System.Array.Clear(this.steps, 0, 50);

    public void Step(int num)
    {
      this.steps[num] = num;
      this.last = System.Math.Max(this.last, num);
    }

    public string Steps => Extensions.Join(this.steps, ", ", 0, this.last);
  }
}
