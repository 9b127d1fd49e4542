/*
 * Drives the local cursor for a remote session on one display. An absolute move positions the
 * cursor and marks it entered. Relative moves then clamp to the display, and Deactivate requires a
 * new absolute entry.
 */
using CrossInput.Platform;using System;
sealed class RemotePointer {
bool legacy;int x,y;bool entered;
public RemotePointer(DisplayInfo display,bool legacy=true){this.legacy=legacy;Display=display;}
public DisplayInfo Display{get;}
public bool IsEntered=>entered;
public void Deactivate()=>entered=false;
public void MoveAbsolute(int targetX,int targetY){
  if(targetX<Display.X||targetX>Display.Right||targetY<Display.Y||targetY>Display.Bottom)throw new ArgumentException("Remote pointer outside selected display");
  x=targetX;y=targetY;entered=true;WindowsInputInjector.MoveAbsolute(x,y);
}
public void MoveRelative(int dx,int dy){
  if(!entered)throw new ArgumentException("Movement before remote entry");
  // The sum is done in long to avoid overflow. In legacy mode the left limit is X+1, so X=0, x=5,
  // dx=-20 gives 1.
  x=(int)Math.Clamp((long)x+dx,Display.X+(legacy?1:0),Display.Right);y=(int)Math.Clamp((long)y+dy,Display.Y,Display.Bottom);WindowsInputInjector.MoveAbsolute(x,y);
}
}
