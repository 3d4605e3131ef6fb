/*
 * Renders six small self-running games into an 80x64 pixel buffer and copies it to a
 * point-filtered texture on each step. Begin picks a game index, reseeds the shared random
 * generator, resets score and clock, runs that game's init and draws one frame. Step advances the
 * clock, shows a pink loading screen for 0.8 seconds, then calls the selected game's combined
 * update-and-draw method and uploads the pixels. Each game keeps its own fields, but all of them
 * share the pixel array, _score, _t and _r. Every game clears the buffer and draws the whole frame
 * each time, using Clear, Rect, Px, Spr and Num.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Aldara.PastelScrap
{
    /// <summary>Self-playing minigames drawn in a tiny 80x64 pixel world for the TV screen. Six games: Laser Crisis, Snake, Fax Tetris, Brain Invaders, 404 Runner and Brick Breaker. Self-contained: no input, audio or physics dependencies; the caller only starts one and steps it.</summary>
    internal sealed class PixelGames
    {
        /// <summary>
        /// W and H are the buffer size in pixels. Count matches the six dispatch cases in Begin and
        /// Step, where any index other than 0 to 4 falls through to Brick Breaker.
        /// </summary>
        public const int W = 80, H = 64, Count = 6;
        /// <summary>
        /// The caller displays this texture; only Push writes to it.
        /// </summary>
        public readonly Texture2D Tex;
        /// <summary>
        /// Stored with row 0 at the bottom, as Texture2D expects, so Px flips y and all game code
        /// can treat y as growing downward from the top.
        /// </summary>
        readonly Color32[] _pixels = new Color32[W * H];

        /// <summary>
        /// _game selects the dispatch case, _score is what the HUD shows and Begin resets, and _t
        /// accumulates all stepped time to drive animation frames.
        /// </summary>
        int _game, _score;
        /// <summary>
        /// _boot counts down the loading screen; while it is positive the game itself is neither
        /// updated nor drawn.
        /// </summary>
        float _boot, _t;
        /// <summary>
        /// Begin replaces this with a seeded generator, so the same seed and the same sequence of
        /// dt values replay a game identically.
        /// </summary>
        System.Random _r = new System.Random(1);

        public PixelGames()
        {
            Tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
            // Point filtering keeps the chunky pixels sharp when the texture is scaled up, and
            // clamping stops edge pixels bleeding across to the opposite side.
            Tex.filterMode = FilterMode.Point;
            Tex.wrapMode = TextureWrapMode.Clamp;
            // Starts black so the texture already holds valid content before the first Begin.
            Clear(C(0, 0, 0));
            Push();
        }

        /// <summary>
        /// Always opaque; components are cast to byte, so values outside 0..255 would wrap.
        /// </summary>
        static Color32 C(int r, int g, int b) => new Color32((byte)r, (byte)g, (byte)b, 255);

        /// <summary>
        /// Copies the whole buffer into the texture and uploads it without rebuilding mipmaps;
        /// anything drawn after the last Push stays invisible until the next one.
        /// </summary>
        void Push() { Tex.SetPixels32(_pixels); Tex.Apply(false); }

        void Px(int x, int y, Color32 c)
        {
            // The uint casts turn negative coordinates into huge values, so one comparison per
            // axis clips both sides; off-screen pixels are silently dropped, which lets rects and
            // sprites hang off the edges.
            if ((uint)x >= W || (uint)y >= H) return;
            // y = 0 maps to the last texture row, which is the top of the displayed image.
            _pixels[(H - 1 - y) * W + x] = c;
        }

        void Rect(int x, int y, int w, int h, Color32 c)
        {
            // Clipping is left to Px; a zero or negative width or height draws nothing.
            for (int j = y; j < y + h; j++) for (int i = x; i < x + w; i++) Px(i, j, c);
        }

        void Clear(Color32 c) { for (int i = 0; i < _pixels.Length; i++) _pixels[i] = c; }

        /// <summary>
        /// Each entry is a 3-wide, 5-tall glyph read row by row, with '1' marking a lit pixel,
        /// indexed by digit value.
        /// </summary>
        static readonly string[] Dig = {"111101101101111", "010110010010111", "111001111100111", "111001111001111", "101101111001001", "111100111001111", "111100111101111", "111001001010010", "111101111101111", "111101111001111"};

        /// <summary>
        /// Row strings for Spr; which letter gets which colour is decided by the palette passed at
        /// each draw site.
        /// </summary>
        static readonly string[] Emp1 = {"..HH..", ".HVVH.", ".HHHH.", "OOOOOO", "BOOOO.", "BOOOO.", ".O..O.", ".O..O.", ".K..K."};
        static readonly string[] Emp2 = {"..HH..", ".HVVH.", ".HHHH.", "OOOOOO", "BOOOO.", "BOOOO.", ".OO.O.", "O...O.", "K....K"};
        static readonly string[] Mon = {"..mm..", ".mmmm.", ".mRmR.", ".mmmm.", "mmmmmm", "m.mm.m", "m.mm.m", "..mm..", ".m..m.", ".m..m.", "m....m"};

        void Num(int v, int x, int y, Color32 c)
        {
            // Negative values draw as 0. Each digit advances 4 pixels, leaving a 1-pixel gap, so
            // 127 at x = 2 puts glyphs at x 2, 6 and 10.
            string s = Math.Max(0, v).ToString();
            for (int k = 0; k < s.Length; k++)
            {
                var g = Dig[s[k] - '0'];
                // r % 3 gives the column and r / 3 the row, so glyph index 7 lands at column 1,
                // row 2.
                for (int r = 0; r < 15; r++) if (g[r] == '1') Px(x + r % 3, y + r / 3, c);
                x += 4;
            }
        }

        /// <summary>Draw a chunky sprite where each char is resolved through palette; '.' (or any unmapped) means transparent.</summary>
        void Spr(string[] rows, int x, int y, Func<char, Color32?> pal, bool flip = false)
        {
            for (int j = 0; j < rows.Length; j++)
                for (int i = 0; i < rows[j].Length; i++)
                {
                    // With flip the row is read from its right end, mirroring the sprite in place
                    // at the same x. A null colour leaves the pixel untouched.
                    Color32? c = pal(rows[j][flip ? rows[j].Length - 1 - i : i]);
                    if (c.HasValue) Px(x + i, y + j, c.Value);
                }
        }

        /// <summary>
        /// The top 7 rows form the status bar, with the score drawn at (2,1) in the 3x5 digits.
        /// </summary>
        void Hud(Color32 bg, Color32 fg)
        {
            Rect(0, 0, W, 7, bg);
            Num(_score, 2, 1, fg);
        }

        /// <summary>(Re)start a game with a deterministic seed.</summary>
        public void Begin(int game, int seed)
        {
            // Resetting _t restarts animation phases, and _r is reseeded before init so that the
            // init's random choices also follow the seed.
            _game = game; _r = new System.Random(seed); _score = 0; _t = 0;
            // Length of the loading screen; Step divides by the same 0.8 to fill the progress bar.
            _boot = 0.8f;
            switch (_game)
            {
                case 0: LcInit(); break;
                case 1: SnInit(); break;
                case 2: BkInit(); break;
                case 3: ShInit(); break;
                case 4: RuInit(); break;
                default: BrInit(); break;
            }
            // Draws the first frame at once, which is the loading screen because _boot is
            // positive.
            Step(0);
        }

        public void Step(float dt)
        {
            // _t keeps advancing during the loading screen too.
            _t += dt;
            if (_boot > 0f)
            {
                _boot -= dt;
                Clear(C(255, 214, 226));
                // Alternates between 0 and 1 every eighth of a second, bobbing the sprite by one
                // pixel.
                int bob = (int)(_t * 8f) % 2;
                Spr(new[] {".XX.XX.", "XXXXXXX", "XXXXXXX", ".XXXXX.", "..XXX..", "...X..."}, 36, 24 - bob, ch => ch == 'X' ? C(255, 110, 150) : (Color32?)null);
                // The bar fills from 0 to 40 pixels as _boot runs out; with 0.4 s left, 40 * (1 -
                // 0.5) = 20. The clamp covers _boot going negative on the last loading frame.
                int p = (int)Mathf.Clamp(40f * (1f - _boot / 0.8f), 0f, 40f);
                Rect(20, 40, 40, 3, C(255, 240, 245));
                Rect(20, 40, p, 3, C(255, 130, 170));
                // Returns before the game switch, so the game's first update happens on the Step
                // after _boot has reached zero or below.
                Push(); return;
            }
            switch (_game)
            {
                case 0: Lc(dt); break;
                case 1: Sn(dt); break;
                case 2: Bk(dt); break;
                case 3: Sh(dt); break;
                case 4: Ru(dt); break;
                default: Br(dt); break;
            }
            Push();
        }

        // --- Laser Crisis --------------
        readonly List<float> _scrap = new List<float>();
        /// <summary>
        /// _scroll is the distance travelled in pixels, _cycle the position in a repeating 12 s
        /// loop, and _flash the time the beam has left on screen.
        /// </summary>
        float _scroll, _cycle, _flash;

        /// <summary>
        /// One cap is placed at x 70 so the field starts non-empty.
        /// </summary>
        void LcInit() { _scroll = 0; _cycle = 0; _flash = 0; _scrap.Clear(); _scrap.Add(70); }

        void Lc(float dt)
        {
            _cycle = (_cycle + dt) % 12f;
            // the rover slides in from 4s to 9s, then slides back out until 11s
            float mx = -14f;
            // Eased entry: at _cycle 6.5 the ratio is 0.5, SmoothStep keeps it at 0.5, and mx = 4.
            // Outside 4..11 s the rover stays parked off screen at -14.
            if (_cycle > 4f && _cycle < 9f) mx = Mathf.Lerp(-14f, 22f, Mathf.SmoothStep(0f, 1f, (_cycle - 4f) / 5f));
            else if (_cycle >= 9f && _cycle < 11f) mx = Mathf.Lerp(22f, -14f, (_cycle - 9f) / 2f);
            // The rover counts as shooting once it passes x 12, which also raises the scroll speed
            // from 14 to 34 px/s.
            bool shooting = mx > 12f;
            float speed = shooting ? 34f : 14f;
            _scroll += speed * dt;

            Clear(C(46, 52, 60));
            // Faint horizontal lines every 9 rows, at y 7, 16, 25, 34 and 43.
            for (int s = 7; s < 50; s += 9) Rect(0, s, W, 1, C(40, 45, 52));
            // moving light pillars flowing past (above the rover's height so they read as depth)
            for (int x0 = -((int)_scroll % 24); x0 < W; x0 += 24)
            {
                // x0 starts at minus the scroll modulo 24, so pillars repeat every 24 px, shift
                // left with _scroll and the first one is partly off screen.
                Rect(x0, 7, 4, 43, C(34, 38, 46));
                Rect(x0 + 4, 7, 1, 43, C(70, 76, 88));
                Rect(x0 + 10, 9, 5, 2, C(255, 230, 150));
                Rect(x0 + 9, 11, 7, 1, C(120, 112, 80));
            }
            Rect(0, 50, W, 14, C(30, 32, 36));
            // Floor seams use the same trick with an 8 px period.
            for (int x0 = -((int)_scroll % 8); x0 < W; x0 += 8) Rect(x0, 50, 1, 14, C(42, 44, 50));
            Rect(0, 50, W, 1, C(70, 72, 80));

            // Lightcaps: shoot them as they roll past x 27..37
            for (int i = _scrap.Count - 1; i >= 0; i--)
            {
                // Caps move at the current scroll speed, so they keep their place relative to the
                // floor.
                _scrap[i] -= speed * dt;
                int px = (int)_scrap[i];
                // A cap whose integer x lands in 27..37 is collected at once: the score gains a
                // random 12..89 and the beam shows for 0.25 s. Walking the list backwards keeps
                // RemoveAt from skipping items.
                if (px < 38 && px > 26) { _score += CapValue(); _flash = 0.25f; _scrap.RemoveAt(i); continue; }
                Rect(px, 46, 4, 4, C(236, 200, 80));
                Px(px + 1, 47, C(255, 250, 200));
            }
            // Spawns a cap 2..21 px past the right edge when the list is empty or the newest cap
            // has moved left of a random threshold between 33 and 62. Appends keep the newest cap
            // last.
            if (_scrap.Count == 0 || _scrap[_scrap.Count - 1] < 62 - _r.Next(0, 30)) _scrap.Add(W + _r.Next(2, 20));

            // A local function, callable from the loop above because local functions are visible
            // throughout their enclosing method.
            int CapValue() => _r.Next(12, 90);

            // the rover: the same little guy, riding above the field
            Spr(Mon, (int)mx, 39, ch => ch == 'm' ? C(58, 78, 58) : (ch == 'R' ? C(255, 50, 50) : (Color32?)null));
            // the emperor behind him, alternating two frames (faster while shooting)
            int em = (int)(_t * (shooting ? 12 : 6)) % 2;
            // The frame index flips 6 times a second, or 12 while shooting.
            Spr(em == 0 ? Emp1 : Emp2, 32, 41, ch =>
                ch == 'V' ? C(40, 60, 90) : ch == 'H' ? C(170, 172, 176) : ch == 'O' ? C(232, 118, 40) : ch == 'K' ? C(40, 40, 44) : ch == 'B' ? C(120, 90, 60) : (Color32?)null);
            // the laser beam while firing
            if (_flash > 0f) { _flash -= dt; Px(38, 38, C(255, 255, 200)); Px(37, 37, C(255, 255, 200)); Px(39, 37, C(255, 255, 200)); }

            // HUD: [score] left, level + timer right; the frame blinks red while shooting
            Rect(0, 0, W, 7, C(10, 12, 14));
            // A small hollow block before the score, made by clearing two pixels out of a 3x5
            // rect.
            Rect(2, 1, 3, 5, C(120, 255, 140)); Px(3, 2, C(10, 12, 14)); Px(3, 4, C(10, 12, 14));
            Num(_score, 7, 1, C(120, 255, 140));
            // Cycles through 8..19, advancing every 4 s.
            int level = 8 + (int)(_t / 4f) % 12;
            var hot = C(255, 170, 60);
            // Two-digit levels start 4 px further left, so the number always ends in the column
            // just before the dots at x 66 and the fixed 00.
            Num(level, level < 10 ? 62 : 58, 1, hot); Px(66, 2, hot); Px(66, 4, hot); Num(0, 68, 1, hot); Num(0, 72, 1, hot);
            // While shooting, the red border toggles every sixth of a second, framing the area
            // below the HUD.
            if (shooting && (int)(_t * 6f) % 2 == 0)
            {
                Color32 red = C(220, 30, 30);
                Rect(0, 7, W, 1, red); Rect(0, 63, W, 1, red); Rect(0, 7, 1, 57, red); Rect(79, 7, 1, 57, red);
            }
        }

        // --- Snake -----------------------
        const int SG = 4, SW = 20, SH = 14;
        /// <summary>
        /// Grid cells with the head at index 0.
        /// </summary>
        readonly List<Vector2Int> _snake = new List<Vector2Int>();
        /// <summary>
        /// _dir is a one-cell step; _food is a grid cell.
        /// </summary>
        Vector2Int _dir, _food;
        /// <summary>
        /// Carries leftover time between frames for the fixed move tick.
        /// </summary>
        float _snakeAcc;

        void SnInit()
        {
            _snake.Clear();
            // Four cells from x 6 back to x 3 on row 7, head first, facing right.
            for (int i = 0; i < 4; i++) _snake.Add(new Vector2Int(6 - i, 7));
            _dir = Vector2Int.right;
            NewFood();
            _snakeAcc = 0;
        }

        void NewFood()
        {
            // Retries until the cell is off the snake; the grid has 280 cells and the snake holds
            // at most 61 when this runs, so a free cell exists.
            do { _food = new Vector2Int(_r.Next(SW), _r.Next(SH)); } while (_snake.Contains(_food));
        }

        /// <summary>
        /// Inside the 20x14 grid and not on the body. The last segment is excluded because it is
        /// removed on the same tick when no food is eaten.
        /// </summary>
        bool Free(Vector2Int p) => p.x >= 0 && p.y >= 0 && p.x < SW && p.y < SH && !_snake.GetRange(0, _snake.Count - 1).Contains(p);

        void Sn(float dt)
        {
            // Moves on fixed 0.11 s ticks; a large dt runs several moves in one call.
            _snakeAcc += dt;
            while (_snakeAcc > 0.11f)
            {
                _snakeAcc -= 0.11f;
                // among safe moves pick the one closest to the food
                Vector2Int best = Vector2Int.zero; int bd = int.MaxValue;
                // Candidates are straight ahead and the two quarter turns; reversing is never
                // tried.
                foreach (var d in new[] {_dir, new Vector2Int(_dir.y, -_dir.x), new Vector2Int(-_dir.y, _dir.x)})
                {
                    var p = _snake[0] + d;
                    if (!Free(p)) continue;
                    // Manhattan distance plus a random 0 or 1 as jitter. With the head at (6,7)
                    // facing right and food at (10,7), straight scores 3 or 4 and the turns 5 or
                    // 6.
                    int dist = Mathf.Abs(p.x - _food.x) + Mathf.Abs(p.y - _food.y) + _r.Next(2);
                    if (dist < bd) { bd = dist; best = d; }
                }
                // No free neighbour means the snake is trapped: score and game restart, and any
                // remaining ticks this frame are dropped.
                if (bd == int.MaxValue) { _score = 0; SnInit(); break; }
                _dir = best;
                var head = _snake[0] + _dir;
                // The snake grows at the head, and the tail is dropped only when no food was
                // reached, which is how the length increases.
                _snake.Insert(0, head);
                if (head == _food)
                {
                    _score++;
                    // Past 60 segments the board restarts, but the score is kept because SnInit
                    // leaves it alone.
                    if (_snake.Count > 60) { SnInit(); break; }
                    NewFood();
                }
                else _snake.RemoveAt(_snake.Count - 1);
            }

            // The grid starts at y 8, below the HUD, and 14 rows of 4 px reach exactly the bottom
            // edge.
            Clear(C(40, 48, 78));
            // desk carpet checker
            for (int j = 0; j < SH; j++)
                for (int i = 0; i < SW; i++) if (((i + j) & 1) == 0) Rect(i * SG, 8 + j * SG, SG, SG, C(46, 55, 88));
            // heart-shaped food
            Rect(_food.x * SG + 1, 8 + _food.y * SG, 2, SG, C(255, 110, 150));
            // Crossed with the vertical bar above, this forms a plus shape inside the food cell.
            Rect(_food.x * SG, 9 + _food.y * SG, SG, 2, C(255, 110, 150));
            // Drawn tail first so the head lands on top; body cells are 3x3 to leave a gap, while
            // the head fills its whole 4x4 cell.
            for (int i = _snake.Count - 1; i >= 0; i--)
                Rect(_snake[i].x * SG, 8 + _snake[i].y * SG, SG - (i == 0 ? 0 : 1), SG - (i == 0 ? 0 : 1), i == 0 ? C(90, 210, 170) : C(160, 240, 205));
            Hud(C(26, 30, 52), C(160, 240, 205));
        }

        // --- Fax Tetris --------------------
        static readonly int[][] Shapes = { // 4 cells each, as x0,y0,x1,y1...
            new[] {0,0, 1,0, 2,0, 3,0}, new[] {0,0, 1,0, 0,1, 1,1}, new[] {1,0, 0,1, 1,1, 2,1},
            new[] {0,0, 0,1, 1,1, 2,1}, new[] {2,0, 0,1, 1,1, 2,1}, new[] {1,0, 2,0, 0,1, 1,1},
            new[] {0,0, 1,0, 1,1, 2,1}};
        /// <summary>
        /// One colour per shape index; board cells store index + 1 so that 0 means empty.
        /// </summary>
        static readonly Color32[] BCol = {C(150, 220, 255), C(255, 236, 140), C(210, 170, 255), C(140, 170, 255), C(255, 190, 130), C(160, 240, 190), C(255, 150, 170)};
        /// <summary>
        /// The board is BW x BH cells of BC pixels, with its top-left pixel at (BX, BY).
        /// </summary>
        const int BW = 10, BH = 13, BC = 4, BX = 20, BY = 10;
        readonly int[,] _board = new int[BW, BH];
        /// <summary>
        /// _pk is the shape index, _px and _py the piece offset in cells, and _tx the column the
        /// piece steers toward.
        /// </summary>
        int _pk, _px, _py, _tx;
        /// <summary>
        /// Working copy of the current shape's cell coordinates, rotated and normalised in Spawn.
        /// </summary>
        int[] _pc = new int[8];
        float _pieceAcc, _clearT;
        /// <summary>
        /// -1 while no row is clearing; otherwise the row that is flashing before removal.
        /// </summary>
        int _clearRow = -1;

        void BkInit() { Array.Clear(_board, 0, _board.Length); _clearRow = -1; Spawn(); _pieceAcc = 0; }

        void Spawn()
        {
            _pk = _r.Next(Shapes.Length);
            Array.Copy(Shapes[_pk], _pc, 8);
            for (int k = _r.Next(4); k > 0; k--) // random rotation cw
            {
                // Maps each (x, y) to (3 - y, x), a quarter turn inside a 4x4 box, repeated 0 to 3
                // times.
                for (int i = 0; i < 4; i++) { int t = _pc[i * 2]; _pc[i * 2] = 3 - _pc[i * 2 + 1]; _pc[i * 2 + 1] = t; }
            }
            // normalize to a bounding box at the top
            int mnx = 9, mny = 9;
            // Finds the smallest x and y so the cells can be shifted to start at 0; 9 exceeds any
            // coordinate in the 4x4 box.
            for (int i = 0; i < 4; i++) { mnx = Math.Min(mnx, _pc[i * 2]); mny = Math.Min(mny, _pc[i * 2 + 1]); }
            for (int i = 0; i < 4; i++) { _pc[i * 2] -= mnx; _pc[i * 2 + 1] -= mny; }
            // Every piece starts at column 3 on the top row.
            _px = 3; _py = 0;
            // The target column is chosen once per piece and never revised.
            _tx = BestColumn();
            // If the spawn spot overlaps, board and score are wiped, and the piece then continues
            // on the empty board.
            if (!Fits(_px, _py)) { _score = 0; Array.Clear(_board, 0, _board.Length); } // board full: start over
        }

        /// <summary>
        /// Cells above the board (y &lt; 0) fit, so only the sides and floor bound them; overlap is
        /// checked only for on-board cells.
        /// </summary>
        bool Fits(int ox, int oy)
        {
            for (int i = 0; i < 4; i++)
            {
                int x = ox + _pc[i * 2], y = oy + _pc[i * 2 + 1];
                if (x < 0 || x >= BW || y >= BH) return false;
                if (y >= 0 && _board[x, y] != 0) return false;
            }
            return true;
        }

        /// <summary>
        /// For each column where the piece fits at the top, drops it to its lowest free row and
        /// scores depth * 4 plus 0..2 of noise. Because depths differ by at least 4, the noise only
        /// breaks ties. Falls back to the current column when nothing fits.
        /// </summary>
        int BestColumn()
        {
            int best = _px, bs = -1;
            for (int x = 0; x < BW; x++)
            {
                if (!Fits(x, 0)) continue;
                int y = 0; while (Fits(x, y + 1)) y++;
                int s = y * 4 + _r.Next(3);
                if (s > bs) { bs = s; best = x; }
            }
            return best;
        }

        void Bk(float dt)
        {
            // While a row flashes nothing moves; after 0.25 s the row is removed.
            if (_clearRow >= 0)
            {
                _clearT -= dt;
                if (_clearT <= 0f)
                {
                    // Copies each row down from the one above, from the cleared row upward, then
                    // blanks the top row.
                    for (int y = _clearRow; y > 0; y--) for (int x = 0; x < BW; x++) _board[x, y] = _board[x, y - 1];
                    for (int x = 0; x < BW; x++) _board[x, 0] = 0;
                    _clearRow = -1; _score++;
                    // Another full row starts its own flash, so multi-line clears run one row at a
                    // time.
                    CheckLines();
                    if (_clearRow < 0) Spawn(); // otherwise the chain continues once the clear finishes
                }
            }
            else
            {
                _pieceAcc += dt;
                // Fixed 0.09 s ticks; the loop stops as soon as a lock starts a clear.
                while (_pieceAcc > 0.09f && _clearRow < 0)
                {
                    _pieceAcc -= 0.09f;
                    // Each tick moves one column toward _tx if possible, otherwise falls one row,
                    // otherwise locks, so sideways steps happen before any fall.
                    if (_px != _tx && Fits(_px + Math.Sign(_tx - _px), _py)) _px += Math.Sign(_tx - _px);
                    else if (Fits(_px, _py + 1)) _py++;
                    else
                    {
                        for (int i = 0; i < 4; i++)
                        {
                            int x = _px + _pc[i * 2], y = _py + _pc[i * 2 + 1];
                            // Cells still above the board are discarded on lock.
                            if (y >= 0) _board[x, y] = _pk + 1;
                        }
                        CheckLines();
                        if (_clearRow < 0) Spawn();
                    }
                }
            }

            Clear(C(52, 40, 72));
            // A 1-pixel pink frame around the well.
            Rect(BX - 1, BY - 1, BW * BC + 2, BH * BC + 2, C(255, 214, 226));
            Rect(BX, BY, BW * BC, BH * BC, C(28, 24, 44));
            for (int x = 0; x < BW; x++) for (int y = 0; y < BH; y++)
            {
                if (_board[x, y] != 0)
                {
                    // Cells are 3x3 in 4 px slots; the clearing row switches between white and its
                    // colour every 0.05 s.
                    Rect(BX + x * BC, BY + y * BC, BC - 1, BC - 1,
                        y == _clearRow && (int)(_t * 20) % 2 == 0 ? C(255, 255, 255) : BCol[_board[x, y] - 1]);
                }
            }
            // While a row clears, the last piece is already part of the board, so it is not drawn
            // again.
            if (_clearRow < 0)
                for (int i = 0; i < 4; i++) Rect(BX + (_px + _pc[i * 2]) * BC, BY + (_py + _pc[i * 2 + 1]) * BC, BC - 1, BC - 1, BCol[_pk]);
            Hud(C(36, 28, 52), C(255, 214, 226));
        }

        /// <summary>
        /// Scans from the bottom up and records only the lowest full row, with a 0.25 s flash
        /// timer; Bk calls this again after each removal.
        /// </summary>
        void CheckLines()
        {
            for (int y = BH - 1; y >= 0; y--)
            {
                bool full = true;
                for (int x = 0; x < BW; x++) if (_board[x, y] == 0) { full = false; break; }
                if (full) { _clearRow = y; _clearT = 0.25f; if (_clearRow >= 0) return; }
            }
        }

        // --- Brain Invaders ---------------------------
        readonly List<Vector3> _stars = new List<Vector3>();
        /// <summary>
        /// z carries extra data: the star fall speed, the enemy wobble phase (which also grows as
        /// age), and the remaining explosion lifetime; bullets use only x and y.
        /// </summary>
        readonly List<Vector3> _en = new List<Vector3>();
        readonly List<Vector3> _bul = new List<Vector3>();
        readonly List<Vector3> _boom = new List<Vector3>();
        /// <summary>
        /// _fire and _spawnE count down to the next shot and the next enemy.
        /// </summary>
        float _shipX, _fire, _spawnE;

        /// <summary>
        /// 28 stars with fall speeds of 8..27 px/s; the ship starts centred.
        /// </summary>
        void ShInit() { _stars.Clear(); _en.Clear(); _bul.Clear(); _boom.Clear(); for (int i = 0; i < 28; i++) _stars.Add(new Vector3(_r.Next(W), _r.Next(H), 8 + _r.Next(20))); _shipX = 40; _fire = 0; _spawnE = 0; }

        void Sh(float dt)
        {
            _spawnE -= dt; _fire -= dt;
            // A new enemy every 0.5..1.1 s at x 6..73 near the top, with a random starting phase
            // below 6.
            if (_spawnE <= 0f) { _spawnE = 0.5f + (float)_r.NextDouble() * 0.6f; _en.Add(new Vector3(6 + _r.Next(68), 4, (float)_r.NextDouble() * 6)); }
            // the ship tracks the oldest brain so it always has something to kill
            float target = _en.Count > 0 ? _en[0].x : 40f;
            // The ship moves at most 40 px/s, so it lags its target.
            _shipX = Mathf.MoveTowards(_shipX, target, 40f * dt);
            // Fires every 0.22 s from just above the ship, whether or not it is aligned.
            if (_fire <= 0f) { _fire = 0.22f; _bul.Add(new Vector3(_shipX, 54, 0)); }

            // Stars fall at their own speed and wrap back to y 7 at a random x.
            for (int i = 0; i < _stars.Count; i++) { var s = _stars[i]; s.y += s.z * dt; if (s.y >= H) { s.y = 7; s.x = _r.Next(W); } _stars[i] = s; }
            // Bullets rise at 70 px/s and are removed once they reach the HUD.
            for (int i = _bul.Count - 1; i >= 0; i--) { var b = _bul[i]; b.y -= 70 * dt; if (b.y < 7) _bul.RemoveAt(i); else _bul[i] = b; }

            for (int i = _en.Count - 1; i >= 0; i--)
            {
                var e = _en[i];
                e.y += 9 * dt; e.z += dt;
                _en[i] = e;
                // Hit tests use the wobbled x, the same offset used for drawing, so bullets hit
                // where the enemy appears.
                float ex = e.x + Mathf.Sin(e.z * 3f) * 4f;
                bool hit = false;
                // A bullet within 4 px on both axes is consumed with the enemy; at most one bullet
                // is spent per enemy.
                for (int k = _bul.Count - 1; k >= 0; k--) if (Mathf.Abs(_bul[k].x - ex) < 4 && Mathf.Abs(_bul[k].y - e.y) < 4) { _bul.RemoveAt(k); hit = true; break; }
                // The explosion lasts 0.35 s; enemies that fall off the bottom leave without
                // scoring.
                if (hit) { _boom.Add(new Vector3(ex, e.y, 0.35f)); _en.RemoveAt(i); _score++; }
                else if (e.y > H) _en.RemoveAt(i);
            }
            for (int i = _boom.Count - 1; i >= 0; i--) { var o = _boom[i]; o.z -= dt; if (o.z <= 0f) _boom.RemoveAt(i); else _boom[i] = o; }

            Clear(C(14, 12, 34));
            // Stars faster than 20 px/s draw white, slower ones dimmer.
            foreach (var s in _stars) Px((int)s.x, (int)s.y, s.z > 20 ? C(255, 255, 255) : C(130, 130, 190));
            // brains: little skulls that wobble side to side
            var eye = C(20, 20, 30);
            // The -2 offsets centre the 5x5 sprite on its position.
            foreach (var e in _en)
                Spr(new[] {"a...a", ".aaa.", "aEaEa", "aaaaa", "a.a.a"}, (int)(e.x + Mathf.Sin(e.z * 3f) * 4f) - 2, (int)e.y - 2,
                    ch => ch == 'a' ? C(170, 240, 200) : (ch == 'E' ? eye : (Color32?)null));
            foreach (var b in _bul) Rect((int)b.x, (int)b.y, 1, 3, C(255, 236, 140));
            foreach (var o in _boom)
            {
                // The radius grows from 0 to 7 px over the 0.35 s life; four points sit on the
                // axes and four on the diagonals at half the radius.
                int r = (int)((0.35f - o.z) * 20f);
                var boom = C(255, 160, 180);
                Px((int)o.x - r, (int)o.y, boom); Px((int)o.x + r, (int)o.y, boom); Px((int)o.x, (int)o.y - r, boom); Px((int)o.x, (int)o.y + r, boom);
                Px((int)o.x - r / 2, (int)o.y - r / 2, boom); Px((int)o.x + r / 2, (int)o.y + r / 2, boom); Px((int)o.x + r / 2, (int)o.y - r / 2, boom); Px((int)o.x - r / 2, (int)o.y + r / 2, boom);
            }
            // the paperclip ship
            Spr(new[] {"..s..", "..s..", ".sss.", "sPsPs", "s...s"}, (int)_shipX - 2, 56, ch => ch == 's' ? C(255, 170, 200) : (ch == 'P' ? C(120, 200, 255) : (Color32?)null));
            Hud(C(8, 6, 20), C(255, 236, 140));
        }

        // --- 404 Runner -------------------------------------
        readonly List<Vector2> _obs = new List<Vector2>();
        readonly List<Vector2> _cloud = new List<Vector2>();
        /// <summary>
        /// _by is the height above ground (0 means running), _vy the vertical speed in px/s,
        /// _nextObs the countdown to the next obstacle, and _runT the run time.
        /// </summary>
        float _by, _vy, _nextObs, _runT;

        void RuInit() { _obs.Clear(); _cloud.Clear(); _by = 0; _vy = 0; _nextObs = 1f; _runT = 0; for (int i = 0; i < 3; i++) _cloud.Add(new Vector2(_r.Next(W), 12 + _r.Next(14))); }

        void Ru(float dt)
        {
            _runT += dt;
            // The score is tenths of a second survived, so 4.5 s shows 45.
            _score = (int)(_runT * 10); // distance
            // Speed rises by 1 px/s per second from 36 and caps at 66 after 30 s.
            float speed = 36f + Mathf.Min(_runT, 30f);

            _nextObs -= dt;
            // Obstacles appear at x 82 every 0.9..2 s; y holds a height step of 3..5, drawn at 2
            // px per step.
            if (_nextObs <= 0f) { _nextObs = 0.9f + (float)_r.NextDouble() * 1.1f; _obs.Add(new Vector2(82, 3 + _r.Next(3))); }
            bool hit = false;
            for (int i = _obs.Count - 1; i >= 0; i--)
            {
                var o = _obs[i];
                o.x -= speed * dt;
                _obs[i] = o;
                if (o.x < -6) _obs.RemoveAt(i);
                else if (o.x > 16 && o.x < 16 + speed * 0.24f) hit = true; // obstacle just ahead of the runner
            }
            // Jumps only from the ground, when an obstacle lies in a look-ahead window of 0.24 s
            // of travel past x 16; at speed 36 that window is x 16..24.64.
            if (hit && _by <= 0f) _vy = 80f;
            // Gravity is 230 px/s², and height clamps at the ground, where downward speed is
            // zeroed; an 80 px/s jump peaks near 80² / (2 * 230) ≈ 13.9 px.
            _vy -= 230f * dt;
            _by = Mathf.Max(0f, _by + _vy * dt);
            if (_by <= 0f && _vy < 0) _vy = 0;
            // Clouds drift at a fifth of the ground speed and respawn past the right edge at a new
            // height.
            for (int i = 0; i < _cloud.Count; i++) { var c = _cloud[i]; c.x -= speed * 0.2f * dt; if (c.x < -12) { c.x = 84; c.y = 12 + _r.Next(14); } _cloud[i] = c; }

            Clear(C(190, 230, 255));
            foreach (var c in _cloud) { Rect((int)c.x, (int)c.y, 10, 3, C(255, 255, 255)); Rect((int)c.x + 2, (int)c.y - 2, 5, 2, C(255, 255, 255)); }
            Rect(0, 52, W, 12, C(160, 220, 150));
            Rect(0, 52, W, 1, C(110, 190, 110));
            // cobblestone dashes scrolling under the runner
            int step = 6;
            // Dashes are offset by the travelled distance modulo 6, so they scroll with the
            // ground.
            for (int x = -((int)(_runT * speed) % step); x < W; x += step) Px(x, 55, C(130, 200, 125));
            // Obstacles stand on the ground line at y 52 and grow upward by h.
            foreach (var o in _obs) { int h = (int)o.y * 2; Rect((int)o.x, 52 - h, 4, h, C(255, 170, 120)); Rect((int)o.x + 1, 52 - h - 1, 2, 1, C(255, 120, 150)); }
            // On the ground two leg frames alternate every 0.1 s; in the air a fixed frame is
            // used, raised by _by.
            bool run = _by <= 0f;
            Spr(run
                    ? ((int)(_t * 10) % 2 == 0
                        ? new[] {".w.w..", ".w.w..", ".wwww.", "wwEwwp", "wwwww.", ".wwww.", "w...w."}
                        : new[] {".w.w..", ".w.w..", ".wwww.", "wwEwwp", "wwwww.", ".wwww.", "..ww.."})
                    : new[] {".w.w..", ".w.w..", ".wwww.", "wwEwwp", "wwwww.", ".wwww.", ".w..w."},
                12, 45 - (int)_by, ch => ch == 'w' ? C(255, 245, 250) : (ch == 'p' ? C(255, 150, 180) : (ch == 'E' ? C(40, 30, 40) : (Color32?)null)));
            Hud(C(120, 180, 230), C(255, 255, 255));
        }

        // --- Brick Breaker (arcade paddle physics) --------
        Vector2 _ball, _bv;
        /// <summary>
        /// The paddle's centre x.
        /// </summary>
        float _pad;
        /// <summary>
        /// 9 columns by 5 rows; true means the brick is still there.
        /// </summary>
        readonly bool[,] _bricks = new bool[9, 5];
        static readonly Color32[] RowCol = {C(255, 150, 170), C(255, 190, 130), C(255, 236, 140), C(160, 240, 190), C(150, 210, 255)};

        void BrInit()
        {
            for (int x = 0; x < 9; x++) for (int y = 0; y < 5; y++) _bricks[x, y] = true;
            _ball = new Vector2(40, 44);
            // Starts rising with a random horizontal direction.
            _bv = new Vector2(_r.Next(2) == 0 ? -30f : 30f, -40f);
            _pad = 40;
        }

        void Br(float dt)
        {
            // Four substeps per frame, so the ball moves at most a quarter of a frame's travel
            // between collision checks.
            int sub = 4;
            float step = dt / sub;
            for (int s = 0; s < sub; s++)
            {
                _ball += _bv * step;
                // Walls set the sign of the velocity instead of negating it, so a ball pushed past
                // a wall cannot keep flipping back and forth.
                if (_ball.x < 1) { _ball.x = 1; _bv.x = Mathf.Abs(_bv.x); }
                if (_ball.x > 78) { _ball.x = 78; _bv.x = -Mathf.Abs(_bv.x); }
                if (_ball.y < 8) { _ball.y = 8; _bv.y = Mathf.Abs(_bv.y); }
                // The paddle catches only a falling ball in the band y 58..60 and within 7 px of
                // its centre.
                if (_ball.y >= 58 && _ball.y < 60 && _bv.y > 0 && Mathf.Abs(_ball.x - _pad) < 7)
                {
                    _bv.y = -Mathf.Abs(_bv.y);
                    // The sideways speed depends on the hit point: 6 per pixel off centre plus up
                    // to ±4 of noise, clamped to ±45, so a hit 3 px right of centre gives about
                    // 18.
                    _bv.x = Mathf.Clamp((_ball.x - _pad) * 6f + ((float)_r.NextDouble() - 0.5f) * 8f, -45, 45);
                    // Keeps at least 8 px/s sideways; adding 0.01 makes an exact 0 go right.
                    if (Mathf.Abs(_bv.x) < 8) _bv.x = 8 * Mathf.Sign(_bv.x + 0.01f);
                }
                // A missed ball respawns above the paddle and the score is kept.
                if (_ball.y > H) { _ball = new Vector2(_pad, 50); _bv = new Vector2(30, -40); }
                // Maps the ball to a brick cell: bricks start at (4,10) and are 8 px wide and 4 px
                // tall, so a ball at (21,15) gives cell (2,1).
                int bx = ((int)_ball.x - 4) / 8, by = ((int)_ball.y - 10) / 4;
                // The >= checks are needed because integer division truncates toward zero, so
                // positions just left of or above the grid would otherwise map to cell 0. A hit
                // flips only the vertical speed.
                if (_ball.x >= 4f && _ball.y >= 10f && bx >= 0 && bx < 9 && by >= 0 && by < 5 && _bricks[bx, by])
                { _bricks[bx, by] = false; _bv.y = -_bv.y; _score++; }
            }
            // The paddle chases the ball at 48 px/s and is clamped so its 13 px width stays on
            // screen.
            _pad = Mathf.MoveTowards(_pad, _ball.x, 48f * dt);
            _pad = Mathf.Clamp(_pad, 6, 73);
            bool any = false;
            foreach (var b in _bricks) if (b) { any = true; break; }
            // When every brick is gone, the wall, ball and paddle reset and the score carries on.
            if (!any) BrInit();

            Clear(C(36, 30, 60));
            for (int x = 0; x < 9; x++) for (int y = 0; y < 5; y++) if (_bricks[x, y]) Rect(4 + x * 8, 10 + y * 4, 7, 3, RowCol[y]);
            Rect((int)_pad - 6, 59, 13, 2, C(255, 214, 226));
            Rect((int)_ball.x, (int)_ball.y, 2, 2, C(255, 255, 255));
            Hud(C(24, 20, 42), C(255, 236, 140));
        }
    }
}
