/*
 * Builds the help text for each settings control, which the Guide panel and the hover cards both
 * display. Get matches a control id against a fixed table and returns a new GuideEntry holding an
 * icon glyph, an accent colour, a title, a description, a recommended setting, and, where given,
 * what happens at high and low values plus a keyboard shortcut. Each text field is chosen through
 * a local helper that reads the Loc's IsThai flag. A Thai string goes through ThaiWrap.Prepare,
 * and an English string is returned as written. The accent colours are parsed once, when the type
 * initialises, and the entries share them. An id the table doesn't know gives null.
 */
using Avalonia.Media;

namespace Selrivio.Core;

/// <summary>
/// Plain-language explanations for the controls — shown in the Guide panel and as the hover-card detail.
/// </summary>
public static class GuideContent
{
    /// <summary>
    /// Accent for the core depth and app-level entries: depth, mode, start, monitor and collapse.
    /// WelcomeAccent also reuses it. Each palette field is parsed once from a six-digit hex string
    /// when the type initialises, so every call to Get reuses the same values instead of parsing
    /// text again.
    /// </summary>
    private static readonly Color Purple = Color.Parse("#9E70FA");
    /// <summary>
    /// Accent for convergence and the performance and device entries: depthquality, maxfps,
    /// captureres, motion, remotescreen and markglasses. The window-level entries pin and settings
    /// use it too. Gold therefore covers more entries than any other colour here.
    /// </summary>
    private static readonly Color Gold = Color.Parse("#E6B859");

    /// <summary>
    /// Accent for the display and output-format entries: foreground, blanksource, singleglasses,
    /// format, resolution, ratio, source, output and language. The gap above separates the two
    /// colours WelcomeAccent and several core entries depend on from the rest of the palette.
    /// </summary>
    private static readonly Color Teal = Color.Parse("#4DC2C7");
    /// <summary>
    /// Accent for edge, the preset entry and its four preset sub-entries, and guidetoggle. Because
    /// every preset option shares this colour, the options look like one group in the panel.
    /// </summary>
    private static readonly Color Pink = Color.Parse("#ED78A8");
    /// <summary>
    /// Blue is used by one entry only, antiflicker. Changing it affects just that entry's card.
    /// </summary>
    private static readonly Color Blue = Color.Parse("#6B9EF5");
    /// <summary>
    /// Green accents the on/off switches swap, invert and autostart. Of these three, only autostart
    /// has no explicit nulls for its trailing fields.
    /// </summary>
    private static readonly Color Green = Color.Parse("#73CC8C");
    /// <summary>
    /// This field copies Purple's value when the type initialises. C# runs static field
    /// initialisers in the order they appear in the source. If this line moved above Purple's
    /// declaration, it would capture a default Color and the welcome accent would stop matching the
    /// depth and mode entries.
    /// </summary>
    public static readonly Color WelcomeAccent = Purple;
    /// <summary>
    /// This glyph is the same code point the guidetoggle entry uses, so the welcome view and the
    /// guide toggle show the same icon. Because it is a const, the literal is copied into any code
    /// that reads it when that code is compiled, rather than looked up at run time.
    /// </summary>
    public const string WelcomeGlyph = "\uE0E2";

    /// <summary>
    /// Returns null for any id not in the table. Matching is the ordinal, case-sensitive string
    /// comparison of a switch on strings, so "Depth" or "preset.Still" gives null. The Loc is read
    /// only inside S, which runs only for a matched id. An unknown id therefore returns null
    /// without touching l, while a known id with a null l throws when S first reads IsThai. Nothing
    /// is cached: every call builds a new entry and runs ThaiWrap.Prepare again on each Thai
    /// string.
    /// </summary>
    public static GuideEntry? Get(string id, Loc l)
    {
        // Chooses the Thai or English copy per the chosen language; only the Thai copy is wrapped.
        string S(string en, string th) => l.IsThai ? ThaiWrap.Prepare(th) : en;

        // The arms use three argument shapes. The first passes six texts positionally: title,
        // description, recommendation, high effect, low effect and shortcut. The second passes
        // three texts and then explicit nulls for the high, low and shortcut slots. The third
        // passes only two or three texts and leaves the rest to the constructor's defaults. Named
        // High, Low and Shortcut fill one slot and skip the others; convergence, for example, sets
        // only Low. The start shortcut is a bare literal that both languages share, while the pin
        // shortcut goes through S. Glyphs repeat across entries: depthquality/maxfps,
        // resolution/source, output/markglasses, start/autostart.
        return id switch
        {
            "depth" => new GuideEntry("\uE434", Purple, S("Depth", "ความลึก"),
                S(
                    "How strong the 3D effect is — higher values separate objects into deeper layers: Soft 0.5× → Extreme 3×. Above 3× you may need to lower Convergence for comfort.",
                    "ควบคุมปริมาณความลึกของมิติ 3D — ค่ายิ่งสูง วัตถุยิ่งถูกแยกชั้นความลึกมากขึ้น: Soft 0.5x → Extreme 3x หากเกิน 3x อาจต้องลด Convergence เพื่อความสบายตา"),
                S("1× (Natural) for everyday use · 1.5–2× for photos and movies", "1x (Natural) สำหรับใช้งานทั่วไป · 1.5–2x สำหรับภาพนิ่งและภาพยนตร์"),
                S(
                    "Layers separate aggressively — artifacts increase, depth looks unnatural, moving edges blur more.",
                    "ชั้นความลึกถูกแยกจากกันมากขึ้น — Artifact รอบวัตถุเพิ่มขึ้น มิติดูเกินจริง ขอบวัตถุที่เคลื่อนไหวเบลอมากขึ้น"),
                S("The image looks flatter and less immersive.", "ภาพดูแบน มิติตื้น ความสมจริงลดลง"),
                S(
                    "(Ctrl + Alt + ]) increase by 0.5 · (Ctrl + Alt + [) decrease by 0.5 · (Ctrl + Alt + 0) reset to 1.0",
                    "(Ctrl + Alt + ]) เพิ่ม 0.5 · (Ctrl + Alt + [) ลด 0.5 · (Ctrl + Alt + 0) กลับเป็น 1.0")),

            "foreground" => new GuideEntry("\uE4C2", Teal,
                S("Foreground Emphasis", "การเน้นวัตถุระยะใกล้"),
                S("Pushes near subjects further forward (or, with negative values, eases them back) relative to the background — extra pop for people and objects close to the camera.",
                    "ดันวัตถุระยะใกล้ให้ลอยเด่นออกมาจากฉากหลังมากขึ้น (ค่าติดลบคือผ่อนให้ถอยกลับ) — เพิ่มมิติให้ตัวแบบหรือวัตถุที่อยู่ใกล้จอภาพ"),
                S("0 (default) · raise gently as appropriate", "0 (ค่าเริ่มต้น) · ค่อยๆ เพิ่มตามความเหมาะสม"),
                High: S("Foreground objects start to look cut out and detached from the scene.", "วัตถุด้านหน้าเริ่มดูเหมือนถูกตัดแปะ แยกขาดจากฉาก"),
                Low: S("Negative values flatten near subjects back into the background.", "ค่าติดลบทำให้วัตถุระยะใกล้แบนกลืนไปกับฉากหลัง")),

            "convergence" => new GuideEntry("\uE0A4", Gold, S("Convergence", "ระนาบจอ"),
                S("Where the scene sits relative to the screen plane — higher values place the scene behind the screen and make the depth feel stronger; lower values pull the scene toward you and make the depth feel shallower.",
                    "กำหนดตำแหน่งของฉากเทียบกับระนาบจอ — ค่าสูงวางฉากไว้ด้านหลังจอและทำให้รู้สึกถึงมิติความลึกมากขึ้น ค่าต่ำดึงฉากเข้ามาใกล้ตัวและทำให้มิติดูตื้นลง"),
                S("Start from 1.0, then adjust as appropriate", "เริ่มจาก 1.0 แล้วปรับตามความเหมาะสม"),
                Low: S("The depth looks shallow, and your eyes have to converge harder, which can cause strain.", "มิติดูตื้นลง และตาต้องเพ่งเข้าหากันมากขึ้นจนอาจล้าตาได้")),

            "edge" => new GuideEntry("\uE40C", Pink, S("Edge Refinement", "แก้ขอบภาพ"),
                S(
                    "Cleans up the depth around object outlines so edges look crisp instead of haloed or smeared.",
                    "เก็บความลึกบริเวณขอบวัตถุให้คมชัด ไม่ให้ขอบของตัวแบบหรือวัตถุดูแตกหรือมีภาพซ้อน"),
                S("0–2 · Start from the lowest setting and increase until satisfied", "0–2 · เริ่มจากปรับค่าน้อยที่สุดแล้วค่อยเพิ่มจนพอใจ"),
                High: S("Uses more processing power — heavy scenes may drop frames.", "ใช้พลังประมวลผลมากขึ้น — ฉากที่หนักอาจเฟรมตก"),
                Low: S("Object outlines may show slight halos or fuzzy edges.", "ขอบวัตถุอาจมีเงาซ้อนหรือดูฟุ้งเล็กน้อย")),

            "antiflicker" => new GuideEntry("\uE6A2", Blue, S("Anti-Flicker", "ลดการกะพริบ"),
                S("Keeps the depth calm and steady while the picture isn't moving much.", "ช่วยให้ความลึกนิ่งสม่ำเสมอในช่วงที่ภาพไม่ค่อยเคลื่อนไหว"),
                S("Leave Auto on", "เปิด Auto ไว้"),
                High: S("Depth reacts more slowly when things start to move.", "มิติปรับตามช้าลงเมื่อภาพเริ่มเคลื่อนไหว"),
                Low: S("Small text and fine details may shimmer slightly.", "ตัวหนังสือหรือรายละเอียดเล็กๆ อาจสั่นระยิบเล็กน้อย")),

            "swap" => new GuideEntry("\uE036", Green, S("Swap L/R", "สลับตา L/R"),
                S(
                    "Switches the left and right eye images. Turn it on only if the 3D looks wrong or uncomfortable to watch — some glasses expect the eyes in the opposite order.",
                    "สลับภาพตาซ้ายกับตาขวา — เปิดเฉพาะเมื่อภาพ 3D ดูผิดหรือดูแล้วไม่สบายตา แว่นบางรุ่นเรียงลำดับตาสลับกัน"),
                S("Off for normal glasses", "ปิดสำหรับแว่นทั่วไป"), null, null, null),

            "invert" => new GuideEntry("\uE140", Green, S("Invert Depth", "กลับด้านความลึก"),
                S(
                    "Flips near and far — what was in front goes behind and vice versa. Use it only if the whole scene looks inside-out (the background pops forward).",
                    "สลับใกล้–ไกล สิ่งที่อยู่หน้าจะไปอยู่หลังและกลับกัน — ใช้เฉพาะเมื่อทั้งฉากดูมิติกลับด้าน (ฉากหลังยื่นออกมาข้างหน้า)"),
                S("Off unless the scene looks reversed", "ปิดไว้ เว้นแต่ฉากดูมิติกลับด้าน"), null, null, null),

            "blanksource" => new GuideEntry("\uE330", Teal,
                S("Blank this screen while converting", "ปิดภาพจอต้นทางขณะแปลง 3D"),
                S("While converting, the source display goes black — the glasses keep the real picture and the mouse still works. Handy so others don't see your screen.",
                "ระหว่างแปลง จอต้นทางจะเป็นสีดำ — แว่นยังเห็นภาพจริงและเมาส์ยังใช้ควบคุมได้ตามปกติ เหมาะกับเวลาที่ไม่อยากให้คนอื่นเห็นจอภาพด้านนอก"),
                S("On when you don't want others to see the screen outside the glasses", "เปิดเมื่อไม่ต้องการให้คนอื่นเห็นจอภาพด้านนอกแว่น"), null, null, null),

            "singleglasses" => new GuideEntry("\uE7B8", Teal,
                S("Single-glasses mode", "โหมดแว่นเดี่ยว"),
                S(
                    "Use the glasses or a 3D display as BOTH the source and the output — the app creates a private virtual desktop and shows it there in full 3D. Glasses need 3D Mode / Full-SBS; for a 3D projector or TV set 3D Format to Half-SBS. Switching this rearranges every display, so stop converting first — it is locked while a conversion is running.",
                    "ใช้แว่นหรือจอ 3D เป็นทั้งจอต้นทางและปลายทาง — แอปจะสร้างเดสก์ท็อปเสมือนส่วนตัวแล้วแสดงบนจอนั้นแบบ 3D เต็มจอ แว่นต้องเปิด 3D Mode / Full-SBS ส่วนโปรเจคเตอร์หรือทีวี 3D ให้ตั้ง 3D Format เป็น Half-SBS การสลับโหมดนี้จะจัดเรียงจอทั้งหมดใหม่ จึงต้องหยุดแปลงก่อน — ระหว่างแปลงอยู่จะถูกล็อกไว้"),
                S(
                    "For a glasses-only setup (no monitor), a 3D projector or TV as the only display, or when you don't want others to see the screen outside the glasses",
                    "สำหรับใช้แว่นอย่างเดียว (ไม่มีจอภาพหลัก) ต่อโปรเจคเตอร์หรือทีวี 3D เป็นจอเดียว หรือไม่ต้องการให้คนอื่นเห็นจอภาพด้านนอกแว่น"),
                null, null, null),

            "preset" => new GuideEntry("\uE6B6", Pink, S("Presets", "พรีเซ็ต"),
                S("One-tap starting points that set Depth, Edge Refinement and Motion together. General for the desktop, Still for photos, Movie / High-Quality Movie for video. Tweak any knob afterwards.",
                    "จุดเริ่มต้นแบบกดครั้งเดียว ตั้งค่า Depth, Edge Refinement และ Motion ให้พร้อมกัน — General สำหรับเดสก์ท็อป, Still สำหรับภาพนิ่ง, Movie / High-Quality Movie สำหรับวิดีโอ แล้วค่อยปรับแต่ละค่าเพิ่มได้"),
                S("General for everyday use", "General สำหรับใช้งานทั่วไป"), null, null, null),

            "preset.general" => new GuideEntry("\uE2C2", Pink, S("General", "ทั่วไป"),
                S("For everyday use — browsing the web, social media and general apps. A gentle, comfortable amount of depth that stays easy on the eyes all day.",
                "เหมาะสำหรับการใช้งานทั่วไป เช่น ท่องเว็บ, โซเชียลมีเดีย และแอปทั่วไป — ให้มิติกำลังพอดี สบายตาสำหรับใช้ทั้งวัน"),
                S("Depth 1× · Edge Refinement off · Motion off", "ความลึก 1x · แก้ขอบภาพ ปิด · Motion ปิด"), null, null, null),

            "preset.still" => new GuideEntry("\uE2CC", Pink, S("Still Image", "ภาพนิ่ง"),
                S("For viewing still images with extra depth — pushes the 3D further since there's no motion to keep smooth. Great for photos and artwork.",
                "เหมาะสำหรับรับชมรูปภาพที่ไม่มีการเคลื่อนไหว แบบมีมิติมากขึ้น — เพิ่มความลึกได้เต็มที่เพราะไม่ต้องห่วงความลื่นของการเคลื่อนไหว เหมาะกับภาพถ่ายและงานศิลป์"),
                S("Depth 1.5× · Edge Refinement off · Motion off", "ความลึก 1.5x · แก้ขอบภาพ ปิด · Motion ปิด"), null, null, null),

            "preset.motion" => new GuideEntry("\uE8C2", Pink, S("Movie", "ภาพยนตร์"),
                S("For watching movies and video with extra depth. Adds a touch of Edge Refinement so moving object outlines stay clean.",
                "เหมาะสำหรับรับชมภาพยนตร์หรือวิดีโอ แบบมีมิติมากขึ้น — เพิ่มการแก้ขอบภาพเล็กน้อยให้ขอบวัตถุที่เคลื่อนไหวยังคมสะอาด"),
                S("Depth 1.5× · Edge Refinement 1 · Motion off", "ความลึก 1.5x · แก้ขอบภาพ 1 · Motion ปิด"), null, null, null),

            "preset.highSpeed" => new GuideEntry("\uE73A", Pink, S("High-Quality Movie", "ภาพยนตร์คุณภาพสูง"),
                S(
                    "For movies at the highest 3D quality — deepest look plus Motion Enhancement for fast action and camera pans. Uses more processing power, so best on a capable machine.",
                    "เหมาะสำหรับภาพยนตร์คุณภาพ 3D สูงสุด — ให้มิติลึกที่สุดพร้อมเปิด Motion Enhancement สำหรับฉากแอ็กชันเร็วและการแพนกล้อง ใช้ทรัพยากรมากขึ้น เหมาะกับเครื่องสเปกดี"),
                S("Depth 2× · Edge Refinement 2 · Motion on", "ความลึก 2x · แก้ขอบภาพ 2 · Motion เปิด"), null, null, null),

            "format" => new GuideEntry("\uE2A2", Teal, S("3D Format", "รูปแบบการแสดงผล 3D"),
                S("How the two eye images are packed for the glasses. Auto matches your glasses; Full-SBS uses the full panel per eye (sharpest); Half-SBS squeezes both eyes side by side (the app switches Ratio to Stretch for you so the proportions stay right) and is the format most 3D projectors and TVs accept.",
                    "รูปแบบการจัดภาพสองตาให้กับจอภาพในแว่น — Auto ปรับตามแว่นให้อัตโนมัติ, Full-SBS ใช้เต็มจอต่อข้าง (คมชัดที่สุด), Half-SBS บีบสองตาเรียงข้างกัน (แอปจะสลับ Ratio เป็น Stretch ให้อัตโนมัติ เพื่อให้สัดส่วนภาพถูกต้อง) และเป็นรูปแบบที่โปรเจคเตอร์และทีวี 3D ส่วนใหญ่รองรับ"),
                S("Auto — let the app pick · Half-SBS for a 3D projector or TV", "Auto — ให้แอปเลือกให้ · Half-SBS สำหรับโปรเจคเตอร์/ทีวี 3D")),

            "resolution" => new GuideEntry("\uE32E", Teal, S("Resolution", "ความละเอียดของจอภาพ"),
                S(
                    "The output mode sent to the glasses. Auto picks the right one for your 3D format.",
                    "โหมดภาพที่ส่งออกไปยังแว่น — Auto เลือกให้ตรงกับรูปแบบ 3D ที่ใช้"),
                S("Auto", "Auto")),

            "ratio" => new GuideEntry("\uE0A2", Teal, S("Ratio", "สัดส่วนภาพ"),
                S("How the picture fills each eye. Fit keeps the original proportions; Stretch fills the whole frame but can distort the shape. Picking Half-SBS switches this to Stretch automatically (you can change it back).",
                    "วิธีเติมภาพให้เต็มตาสำหรับจอภาพในแว่นแต่ละข้าง — Fit คงสัดส่วนเดิม, Stretch เติมเต็มเฟรมแต่ภาพอาจผิดสัดส่วน เมื่อเลือก Half-SBS แอปจะสลับเป็น Stretch ให้เอง (เปลี่ยนกลับได้)"),
                S("Fit for Full-SBS · Stretch for Half-SBS (set for you)", "Fit สำหรับ Full-SBS · Stretch สำหรับ Half-SBS (แอปตั้งให้)")),

            "depthquality" => new GuideEntry("\uE2DE", Gold,
                S("Performance Mode", "โหมดการทำงาน"),
                S(
                    "How much processing the 3D conversion uses. Maximum gives the finest depth detail. Balanced and Efficient use progressively less of the machine's resources and help it run cooler, while the depth of small details and the quality of object edges drop slightly.",
                    "ระดับการประมวลผลที่ใช้แปลงภาพ 3D — สูงสุดให้รายละเอียดมิติดีที่สุด ส่วนสมดุลและประหยัดใช้ทรัพยากรของเครื่องน้อยลงตามลำดับและช่วยให้เครื่องร้อนน้อยลง โดยมิติของรายละเอียดเล็กๆและคุณภาพของขอบภาพจะลดลงเล็กน้อย"),
                S(
                    "Balanced for everyday use · Maximum when quality matters most and the machine can handle it · Efficient if the machine is short on resources or runs too hot",
                    "สมดุล สำหรับการใช้งานทั่วไป · สูงสุด เมื่อเน้นคุณภาพและทรัพยากรของเครื่องสามารถรองรับได้ · ประหยัด หากทรัพยากรของเครื่องไม่เพียงพอ หรือ พบว่าอุณหภูมิของเครื่องร้อนเกินไป")),

            "maxfps" => new GuideEntry("\uE2DE", Gold, S("Max FPS", "FPS สูงสุด"),
                S("Caps how many frames per second are shown on the glasses.", "จำกัดจำนวนเฟรมต่อวินาทีที่แสดงบนแว่น"),
                S("30 for everyday use · 60 for movies", "30 สำหรับใช้งานทั่วไป · 60 สำหรับภาพยนตร์"),
                S("Higher rates use more processing power.", "ยิ่งสูงยิ่งใช้พลังการประมวลผลมากขึ้น"),
                S("Motion looks less smooth.", "ภาพเคลื่อนไหวดูลื่นน้อยลง")),

            "captureres" => new GuideEntry("\uE220", Gold, S("Capture Resolution", "ความละเอียดการจับภาพ"),
                S("How sharp the captured picture is before it becomes 3D. Native is sharpest — but a very high native resolution costs more to process.",
                    "ความคมชัดของภาพต้นทางก่อนแปลงเป็นภาพ 3D — Native คมที่สุด แต่ถ้าความละเอียด Native ของจอสูงมาก ก็จะใช้ทรัพยากรของเครื่องมากขึ้น"),
                S("Auto", "Auto"),
                S("Sharper, but heavier — slower machines may drop frames.", "ภาพคมขึ้นแต่ใช้ทรัพยากรของเครื่องมากขึ้น เครื่องสเปคต่ำอาจมีผลทำให้เฟรมตก"),
                S("Smoother performance, but the picture turns softer.", "เครื่องทำงานลื่นไหลขึ้น แต่ภาพจะนุ่มลง")),

            "motion" => new GuideEntry("\uE792", Gold, S("Motion Enhancement", "เพิ่มประสิทธิภาพของภาพเคลื่อนไหว"),
                S(
                    "Gives subjects cleaner edges in moving pictures, especially when the subject moves quickly or the camera pans. Turning this option on uses more of your machine's resources.",
                    "ช่วยให้การตัดขอบของตัวแบบในการรับชมภาพเคลื่อนไหวดีขึ้น โดยเฉพาะเมื่อตัวแบบมีการเคลื่อนที่เร็วหรือมีการแพนกล้อง การเปิดตัวเลือกนี้จะใช้ทรัพยากรของเครื่องมากขึ้น"),
                S("On for movies with lots of motion or camera pans · Off when viewing still images, as it can make subject edges look distorted or jagged",
                "เปิดเมื่อดูภาพยนตร์ที่มีการเคลื่อนไหวหรือการแพนกล้องเยอะ · ปิดเมื่อรับชมภาพนิ่ง เพราะอาจทำให้ขอบของตัวแบบในภาพดูผิดเพี้ยนหรือแตกได้")),

            "source" => new GuideEntry("\uE32E", Teal, S("Source Display", "จอต้นทาง"),
                S("The screen the app captures and converts to 3D — usually your main monitor. Pick the display whose content you want to watch in 3D.",
                    "จอต้นทางที่แอปจับภาพมาแปลงเป็นภาพ 3D — ปกติคือจอหลัก เลือกจอที่มีเนื้อหาอ้างอิงที่คุณต้องการรับชมภาพแบบ 3D"),
                S("Your everyday monitor", "จอที่ใช้งานปกติ")),

            "output" => new GuideEntry("\uEE2A", Teal, S("Output Display", "จอปลายทาง"),
                S(
                    "The AR/XR glasses that show the 3D result. They must be set to Extended (not Mirror) and have their 3D / SBS mode on.",
                    "แว่น AR/XR ที่แสดงผลลัพธ์ 3D ต้องตั้งเป็นขยายจอ (Extended ไม่ใช่ Mirror) และเปิดโหมด 3D / SBS บนแว่นก่อนใช้งาน"),
                S("Your AR/XR glasses", "แว่น AR/XR ของคุณ")),

            "remotescreen" => new GuideEntry("\uE1E0", Gold, S("Remote Screen", "Remote Screen"),
                S("For using AR glasses with a smartphone: the smartphone receives the picture from the computer wirelessly, and can also be used as a trackpad and keyboard to control the computer wirelessly.", "สำหรับใช้แว่น AR ร่วมกับ Smartphone โดย Smartphone จะเป็นตัวรับภาพจากคอมพิวเตอร์แบบไร้สาย และสามารถใช้ Smartphone เป็น Trackpad และ Keyboard สำหรับควบคุมคอมพิวเตอร์แบบไร้สายได้"),
                S("When the glasses cannot be connected to this computer directly, or to send the 3D SBS picture from the computer to a smartphone wirelessly", "เมื่อไม่สามารถเชื่อมต่อแว่นเข้ากับเครื่องคอมพิวเตอร์ได้โดยตรง หรือ ต้องการส่งภาพ 3D SBS จากคอมพิวเตอร์ไปยังมือถือแบบไร้สาย")),

            "markglasses" => new GuideEntry("\uEE2A", Gold, S("Mark as Glasses", "กำหนดเป็นแว่น 3D"),
                S("Tags this display as your AR/XR glasses when the app didn't detect them automatically. Turn it on for the display that is really your glasses — it is then treated as the 3D output (Full-SBS) and kept out of the source list.", "กำหนดให้จอนี้เป็นแว่น AR/XR ของคุณ เมื่อแอปตรวจไม่พบโดยอัตโนมัติ เปิดใช้กับจอที่เป็นแว่นจริงๆ — จอนั้นจะถูกใช้เป็นจอปลายทาง 3D (Full-SBS) และถูกตัดออกจากรายการจอต้นทาง"),
                S("Only when your glasses aren't auto-detected", "เปิดเฉพาะเมื่อแว่นไม่ถูกตรวจจับอัตโนมัติ")),

            "mode" => new GuideEntry("\uEC24", Purple, S("Basic / Advanced", "พื้นฐาน / ขั้นสูง"),
                S(
                    "Basic keeps only the essentials — displays, presets and Start. Advanced opens every fine-tuning control (3D Image, Performance), the realtime monitor and this guide.",
                    "โหมดพื้นฐานแสดงเฉพาะสิ่งที่จำเป็น — จอ, พรีเซ็ต และปุ่มเริ่มแปลง ส่วนโหมดขั้นสูงเปิดตัวปรับละเอียดทั้งหมด ภาพ 3D, ประสิทธิภาพ, มอนิเตอร์เรียลไทม์ และ คู่มือนี้"),
                S("Basic for quick use · Advanced to fine-tune for a result that suits you better", "พื้นฐานสำหรับใช้งานอย่างรวดเร็ว · ขั้นสูงสำหรับปรับค่าแบบละเอียดเพื่อผลลัพธ์ที่เหมาะกับคุณมากขึ้น")),

            "start" => new GuideEntry("\uE3D0", Purple, S("Start / Stop Conversion", "เริ่ม / หยุดแปลง 3D"),
                S("Starts (or stops) converting your screen to 3D on the glasses. Pick a source display and your glasses first, and turn the glasses' 3D / SBS mode on. On the free tier it also shows the convert time left.", "เริ่ม (หรือหยุด) แปลงภาพหน้าจอเป็น 3D บนแว่น — เลือกจอต้นทางและแว่นก่อน แล้วเปิดโหมด 3D / SBS บนแว่น — สำหรับรุ่นฟรีจะแสดงเวลาที่สามารถทำการแปลงที่เหลืออยู่ด้วย"),
                S("Press once everything is set up", "กดเมื่อตั้งค่าทุกอย่างพร้อมแล้ว"),
                Shortcut: "(Ctrl + Alt + S)"),

            "monitor" => new GuideEntry("\uE628", Purple, S("Realtime Monitor", "มอนิเตอร์เรียลไทม์"),
                S(
                    "A live readout while converting: the capture resolution, the depth level, and the capture / render frame rates. The switch turns it off to save a little processing.",
                    "แสดงค่าแบบเรียลไทม์ขณะแปลงภาพ 3D: ความละเอียดการจับภาพ, ระดับความลึก และเฟรมเรตของการจับภาพ/เรนเดอร์ สวิตช์ใช้ปิดเพื่อประหยัดการประมวลผลเล็กน้อย"),
                S("Leave on to keep an eye on performance", "เปิดไว้เพื่อดูประสิทธิภาพ")),

            "autostart" => new GuideEntry("\uE3D0", Green, S("Auto-Start", "เริ่มแปลงอัตโนมัติ"),
                S(
                    "Starts converting by itself the moment AR/XR glasses are connected (normal mode only). If the glasses are not in 3D Mode yet, the usual reminder appears and converting starts as soon as you turn 3D on. If you press Stop, it will not start again until the glasses are reconnected.",
                    "เริ่มแปลงให้เองทันทีที่เชื่อมต่อแว่น AR/XR (เฉพาะโหมดแปลงปกติ) หากแว่นยังไม่ได้เปิดโหมด 3D จะมีหน้าต่างเตือนตามปกติ และจะเริ่มแปลงทันทีที่คุณเปิดโหมด 3D หากกดหยุดแปลงแล้ว จะไม่เริ่มใหม่จนกว่าจะเชื่อมต่อแว่นอีกครั้ง"),
                S("On if you use the glasses the same way every time", "เปิดถ้าคุณใช้แว่นแบบเดิมทุกครั้ง")),

            "language" => new GuideEntry("\uE288", Teal, S("Language", "ภาษา"),
                S("Switches the app's language between English and Thai.", "สลับภาษาของแอประหว่างอังกฤษกับไทย")),

            "guidetoggle" => new GuideEntry("\uE0E2", Pink, S("Guide Dialog", "กล่องคู่มือแนะนำ"),
                S("Shows or hides this guide panel.", "แสดงหรือซ่อนกล่องคู่มือนี้"),
                S("On when you want detailed guidance for each setting", "เปิดเมื่อต้องการดูรายละเอียดการแนะนำตั้งค่าต่างๆ")),

            "pin" => new GuideEntry("\uE3E2", Gold, S("Pin on Top", "ปักหมุดบนสุด"),
                S("Keeps the control panel floating above every other app.", "ให้แผงควบคุมลอยอยู่เหนือแอปอื่นทั้งหมด"), null, null, null,
                Shortcut: S("(Ctrl + Alt + P) toggles it · (Ctrl + Alt + W) brings the window to the front", "(Ctrl + Alt + P) เปิด/ปิด · (Ctrl + Alt + W) เรียกหน้าต่างแอปขึ้นมาด้านหน้า")),

            "collapse" => new GuideEntry("\uE138", Purple, S("Collapse to Sidebar", "ย่อเป็นแถบไอคอน"),
                S("Shrinks the whole panel into a small strip of icons to take up less space on your screen.", "ย่อหน้าต่างแอปทั้งหมด เป็นแบบแถบไอคอนขนาดเล็ก เพื่อลดการใช้พื้นที่บนหน้าจอของคุณ")),

            "settings" => new GuideEntry("\uE270", Gold, S("Settings", "ตั้งค่า"),
                S("Opens Settings — sign in and manage your account, plus other settings options.", "เปิดหน้าตั้งค่า — เข้าสู่ระบบและจัดการบัญชี พร้อมตัวเลือกการตั้งค่าอื่นๆ")),

            _ => null
        };
    }
}
