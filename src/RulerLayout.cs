/*
 * RulerLayout turns a window's client rectangle into pixel rectangles for the stage, the ruler
 * strip and the table area. All of these are derived from StageRect, so they scale together.
 * Ticks builds tick positions for a given strip width. PlaceTable keeps a saved window position
 * while enough of it still shows on a work area, and otherwise moves the window to the fallback
 * area's top-right corner.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace SolvoVel
{
    /// <summary>
    /// 자 눈금 하나. Label이 null이면 눈금만(큰 눈금에는 번호가 붙는다).
    /// </summary>
    public readonly record struct RulerTick(int X, int Height, bool Major, int? Label);

    /// <summary>
    /// 자 창 배치를 좌표만으로 계산 — GDI에는 의존하지 않아 테스트에서
    /// 형상을 잠근다.
    /// </summary>
    public static class RulerLayout
    {
        /// <summary>자 상단은 스테이지 하단에서 이 높이를 기준으로 잡는다.</summary>
        public const int HudTop = 470;

        /// <summary>
        /// 스테이지 논리 좌표의 사각형을 클라이언트 픽셀 사각형으로 환산한다.
        /// </summary>
        public static System.Drawing.Rectangle MapStageRect(
            System.Drawing.Rectangle client, RulerSpec s, System.Drawing.Rectangle logical)
        {
            // Left and Top are floored while Right and Bottom are ceiled, so the mapped rectangle
            // covers every partly touched pixel: at scale 1.5, PowerHitArea's bottom 601 maps to
            // 901.5 and then 902.
            var stage = StageRect(client, s);
            var scaleX = (double)stage.Width / s.StageWidth;
            var scaleY = (double)stage.Height / s.StageHeight;
            return System.Drawing.Rectangle.FromLTRB(
                stage.Left + (int)Math.Floor(logical.Left * scaleX),
                stage.Top + (int)Math.Floor(logical.Top * scaleY),
                stage.Left + (int)Math.Ceiling(logical.Right * scaleX),
                stage.Top + (int)Math.Ceiling(logical.Bottom * scaleY));
        }


        /// <summary>파워 슬라이드 판정 영역(스테이지 논리 좌표).</summary>
        public static readonly Rectangle PowerHitArea = new(151, 576, 499, 25);

        /// <summary>
        /// 창을 맞추는 비율 비례 스테이지. <see cref="RulerSpec.KeepAspect"/>
        /// 가 거짓이면 안 채워진 부분 없이 클라이언트 전체를 쓴다.
        /// </summary>
        public static Rectangle StageRect(Rectangle client, RulerSpec s)
        {
            // An empty client gives Rectangle.Empty, which RulerRect tests with IsEmpty.
            if (client.Width <= 0 || client.Height <= 0) return Rectangle.Empty;
            if (!s.KeepAspect) return client;
            // Example: a stage of 800×600 in a 1000×600 client gives scale = min(1.25, 1.0) = 1.0,
            // so w = 800 and h = 600, centred with a 100 px gap on each side.
            var scale = Math.Min((double)client.Width / s.StageWidth,
                                 (double)client.Height / s.StageHeight);
            var w = (int)Math.Round(s.StageWidth * scale);
            var h = (int)Math.Round(s.StageHeight * scale);
            return new Rectangle(
                client.X + (client.Width - w) / 2,
                client.Y + (client.Height - h) / 2,
                w, h);
        }

        /// <summary>
        /// 눈금 구역. 스테이지 전체 폭을 쓰며, 높이는 최소 10px이고
        /// 스테이지 하단에서 띄운 만큼 위에 놓인다.
        /// </summary>
        public static Rectangle RulerRect(Rectangle client, RulerSpec s)
        {
            var stage = StageRect(client, s);
            if (stage.IsEmpty) return Rectangle.Empty;
            var scale = (double)stage.Width / s.StageWidth;
            // The scaled height never goes below 10 px, so the strip stays visible in tiny
            // windows.
            var h = Math.Max(10, (int)Math.Round(s.HeightPx * scale));
            // The offset is at least StageHeight − HudTop + 4, so the strip's bottom sits at
            // logical y 466 or higher, always 4 or more logical px above HudTop.
            var bottom = stage.Bottom - (int)Math.Round(
                Math.Max(s.BottomOffsetPx, s.StageHeight - HudTop + 4) * scale);
            // If the offset would push the strip above the stage, it is pinned to start at the
            // stage top instead.
            if (bottom - h < stage.Top) bottom = stage.Top + h;
            return new Rectangle(stage.X, bottom - h, stage.Width, h);
        }

        /// <summary>표 영역. 자 구역 위 스테이지를 8px 여백을 두고 덮는다.</summary>
        public static Rectangle TableArea(Rectangle client, RulerSpec s)
        {
            // The 8 px margins are client pixels and are not scaled with the stage.
            var stage = StageRect(client, s);
            return Rectangle.FromLTRB(stage.Left + 8, stage.Top + 8,
                                      stage.Right - 8, RulerRect(client, s).Top - 8);
        }

        /// <summary>
        /// 좌표별 눈금. Major=분할 경계의 큰 눈금(0..Divisions 번호가 붙는다),
        /// Minor=큰 눈금 사이의 작은 눈금.
        /// </summary>
        public static List<RulerTick> Ticks(int width, int height, RulerSpec s)
        {
            var list = new List<RulerTick>();
            // A width of 0 or 1 gives no ticks.
            if (width <= 1 || height <= 0) return list;
            var n = s.Divisions;
            var m = s.MinorPerDivision;
            // (i, j) → 좌표. j는 0..m-1. 마지막은 width-1에 고정해 전체 폭을 덮는다.
            int X(int i, int j)
            {
                // Example: n = 10, m = 4, width = 401. X(1,2) = 1.5 × 401 / 10 = 60.15, which
                // rounds to 60. X(10,0) = 401 is clamped to 400.
                var x = (i + (double)j / m) * width / n;
                return Math.Min(width - 1, (int)Math.Round(x));
            }

            var majorH = height;
            // The mid tick is half the height and the minor tick is 30 %, each at least 2 px. For
            // a height of 10 that gives 5 and 3.
            var midH = Math.Max(2, (int)Math.Round(height * 0.5));
            var minorH = Math.Max(2, (int)Math.Round(height * 0.3));
            // i runs through n inclusive, so there are n + 1 labelled major ticks, 0..n. The break
            // stops minors from being added past the last one.
            for (var i = 0; i <= n; i++)
            {
                list.Add(new RulerTick(X(i, 0), majorH, true, i));
                if (i == n) break;
                for (var j = 1; j < m; j++)
                {
                    // m이 짝수면 가운데 눈금을 한 단계 높게 그린다.
                    var mid = m % 2 == 0 && j == m / 2;
                    list.Add(new RulerTick(X(i, j), mid ? midH : minorH, false, null));
                }
            }
            return list;
        }

        /// <summary>
        /// 표 창 위치. 저장된 위치가 아직 작업 영역 안에 충분히 걸치면 그대로 두고,
        /// 아니면(위치 없음, 화면 구성 변경) 대체 영역의 오른쪽 위 모서리로 되돌린다.
        /// 반환값은 창 좌상단 좌표.
        /// </summary>
        public static Point PlaceTable(Point? saved, Size size,
            IReadOnlyList<Rectangle> workAreas, Rectangle fallbackArea)
        {
            // The saved point is kept only if its overlap with one single work area reaches
            // min(60, width) by min(24, height). Partial overlaps on two monitors are not added
            // together.
            if (saved is { } p)
            {
                var window = new Rectangle(p, size);
                foreach (var area in workAreas)
                {
                    var visible = Rectangle.Intersect(area, window);
                    if (visible.Width >= Math.Min(60, size.Width)
                        && visible.Height >= Math.Min(24, size.Height))
                        return p;
                }
            }

            const int margin = 16;
            // Example: an area spanning 0..1920 and a window 400 wide give x = 1504. Max keeps x
            // at the area's left edge when the window is wider than the area.
            var x = fallbackArea.Right - size.Width - margin;
            var y = fallbackArea.Top + margin;
            return new Point(Math.Max(fallbackArea.Left, x), y);
        }
    }
}
