/*
 * Layout arithmetic for lobby panels; inputs are clamped so results stay positive, and some
 * helpers also guard against NaN and infinity.
 */
using System;

namespace QualityOfRoR2.Expansion;

/// <summary>Pure layout rules shared by lobby panels.</summary>
internal static class LobbyLayoutRules {
	/// <summary>
	/// For example, 3 rows of 64 with spacing 8 and padding 20 gives 20+192+16=228; zero rows still
	/// counts as one.
	/// </summary>
	internal static float
		GridHeight(int rows,float cell,float spacing,int padding) =>
		Math.Max(1f,padding+Math.Max(1,rows)*Math.Max(1f,cell)
		           +Math.Max(0,rows-1)*Math.Max(0f,spacing));

	/// <summary>
	/// For example, icon 64, title 28 and description 54 gives max(80, 80, 98), which is 98;
	/// non-finite inputs count as 0.
	/// </summary>
	internal static float SkillRowHeight(float icon,float title,float description) =>
		(float)Math.Ceiling(Math.Max(
			80f,Math.Max(Finite(icon)+16f,Finite(title)+Finite(description)+16f)));

	/// <summary>
	/// A non-finite icon counts as 64; the result is never below 96.
	/// </summary>
	internal static float DifficultyHeight(float icon) =>
		Math.Max(96f,(float.IsNaN(icon)||float.IsInfinity(icon)?64f:Math.Max(0f,icon))+32f);

	/// <summary>
	/// For example, viewport 300 and icon 64 gives ceil(118), which is 118.
	/// </summary>
	internal static int CenterPadding(float viewport,float icon) =>
		(int)Math.Ceiling(Math.Max(0f,(viewport-Math.Max(1f,icon))*.5f));

	/// <summary>
	/// The gap only sits between cells: width 300 with the defaults gives floor(310/74), which is 4
	/// columns.
	/// </summary>
	internal static int ChoiceColumns(float width,float cell=64f,float gap=10f) =>
		Math.Max(1,(int)Math.Floor((Math.Max(1f,width)+gap)/(cell+gap)));

	/// <summary>
	/// Uses integer ceiling for rows: 9 choices in 4 columns is 3 rows, so 48+222-10=260.
	/// </summary>
	internal static float ChoiceHeight(int choices,int columns) =>
		48+Math.Max(1,(Math.Max(1,choices)+Math.Max(1,columns)-1)/Math.Max(1,columns))*74-10;

	static float Finite(float value) =>
		float.IsNaN(value)||float.IsInfinity(value)?0f:Math.Max(0f,value);

	/// <summary>Keeps short lobby content centered without letting rows clip off the left edge.</summary>
	internal static float HorizontalPosition(float viewport,float content,float desired) =>
		content<=viewport?(viewport-content)*.5f:Math.Max(viewport-content,Math.Min(0f,desired));
}
