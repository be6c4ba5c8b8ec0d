/*
 * Judges whether text reads as Chinese by weighing CJK ideographs against runs of Latin letters.
 */
using System;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace LightTranslate
{
 public static class Lang
 {
  public static bool IsCjk(char c) { return (c>=0x4E00 && c<=0x9FFF) || (c>=0x3400 && c<=0x4DBF) || (c>=0xF900 && c<=0xFAFF); }
  public static bool IsChinese(string text)
  {
   if(String.IsNullOrEmpty(text)) return false;
   var cjk=0; var latin=0; bool inLatin=false;
   foreach(var c in text)
   {
    var isLatin=(c>='A'&&c<='Z')||(c>='a'&&c<='z');
    // Latin letters count once per run, so "Hello 世界" gives 1 against 2 and counts as Chinese.
    if(IsCjk(c)) cjk++; else if(isLatin&&!inLatin) latin++;
    inLatin=isLatin;
   }
   return cjk>0 && cjk>=latin;
  }
 }
}
