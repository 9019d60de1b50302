namespace AX;

public sealed partial class ZendevanEditor
{
	/// <summary>단추를 세션 · 고른 것 · 녹화 · 내보내기 상태에 맞춘다.</summary>
	private void UpdateButtons() => throw new NotImplementedException();

	/// <summary>타임라인의 오른쪽 단추 메뉴.</summary>
	private void ShowTimelineMenu() => throw new NotImplementedException();
}
