/*
 * Sizes given for 96 DPI, scaled to the screen's DPI.
 */
using System;
using System.Drawing;

namespace LightTranslate
{
 public static class Ui
 {
  static float dpi;
  public static int S(int size)
  {
   if(dpi==0){using(var g=Graphics.FromHwnd(IntPtr.Zero))dpi=g.DpiX;}
   return (int)Math.Round(size*dpi/96f);
  }
 }
}
