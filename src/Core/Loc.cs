/*
 * Resolves short string keys to display text in one of two languages, chosen once when an instance
 * is built. All text lives in a single static dictionary whose values are English/Thai pairs. The
 * indexer picks one half of the pair according to the instance flag, and returns the key itself
 * when the key has no entry. Wrapped builds on the indexer and, in Thai mode only, passes the
 * resolved text through ThaiWrap.Prepare. An instance holds only a readonly flag and every
 * instance reads the same shared table, so instances set to different languages can exist side by
 * side.
 */
namespace Selrivio.Core;

/// <summary>
/// Simple two-language label table. English is the default; one extra
/// string per key holds the Thai text. Unknown keys come back unchanged.
/// </summary>
public sealed class Loc
{
    /// <summary>
    /// Language flag for this instance: true selects the second (Thai) half of each pair, false
    /// selects the first. It is readonly and assigned only by the constructor, so an instance never
    /// changes language. Showing the other language means building a new Loc, not changing this
    /// one.
    /// </summary>
    private readonly bool _thai;

    /// <summary>
    /// Read-only view of the flag. It always matches the half of each pair that the indexer
    /// returns, and it decides whether Wrapped applies its extra step.
    /// </summary>
    public bool IsThai => _thai;

    /// <summary>
    /// The parameter defaults to false, so new Loc() gives English and only new Loc(true) gives
    /// Thai. Nothing else is set up per instance, because the string table is static and built once
    /// for the type.
    /// </summary>
    public Loc(bool thai = false) => _thai = thai;

    /// <summary>
    /// Get-only indexer and the main lookup path: loc["start_button"] gives the label for the
    /// current language. It does no formatting, so entries with {0} or {1} placeholders come back
    /// as raw templates, and string.Format has to be applied to them afterwards. Keys are compared
    /// with the default string comparer, which is ordinal and case-sensitive, so "Start_Button"
    /// does not match "start_button".
    /// </summary>
    public string this[string key]
    {
        // The lookup runs on every read and nothing is cached per instance, so each access costs
        // one hash lookup in the shared table.
        get
        {
            // A missing key is not an error: the key text itself is returned in either language,
            // so loc["no_such_key"] gives "no_such_key". A null key is different, because
            // Dictionary.TryGetValue throws ArgumentNullException for it, so that case surfaces as
            // an exception rather than taking the fallback.
            if (!Strings.TryGetValue(key, out var pair)) return key;
            // Item1 and Item2 are the En and Th elements of the value tuple, in declaration order.
            // For "stop_button", English mode returns "Stop" and Thai mode returns the second
            // string of the pair. Several entries, such as "tile_capture" and "unit_fps", hold
            // identical text in both halves, so they read the same in either language.
            return _thai ? pair.Item2 : pair.Item1;
        }
    }

    /// <summary>
    /// String for controls that WRAP (tooltips, title attributes, captions) —
    /// Thai is pre-wrapped via <see cref="ThaiWrap"/>.
    /// </summary>
    public string Wrapped(string key)
    {
        // The text is resolved through the indexer first, so the missing-key fallback applies here
        // too. An unknown key in Thai mode therefore sends the key text itself on to
        // ThaiWrap.Prepare.
        string v = this[key];
        // Only Thai text goes through the extra preparation step. In English mode the result is
        // exactly the indexer's string, so Wrapped(key) and this[key] return the same value
        // whenever IsThai is false.
        return _thai ? ThaiWrap.Prepare(v) : v;
    }

    /// <summary>
    /// Single table shared by all instances, keyed by string, holding one (En, Th) pair per key. It
    /// uses index initializers (["key"] = ...), which call the dictionary's setter. A key repeated
    /// further down would therefore silently replace the earlier pair rather than throw, and the
    /// last one wins. The two halves need not have the same placeholders: "banner_trial_days" has
    /// {0} and {1} in English but only {0} in Thai, and string.Format ignores the unused extra
    /// argument. Line breaks can differ too: "blank_reboot_msg" has \n only in its Thai text.
    /// </summary>
    private static readonly Dictionary<string, (string En, string Th)> Strings = new()
    {
        // Display panel (labels shown next to selector dropdowns)
        ["source_title"] = ("Source Display", "จอต้นทาง"),
        ["source_empty"] = ("No source display — if the screen is mirrored, switch to Extended in Windows Settings",
                            "ไม่พบจอต้นทาง — ถ้าจอกำลัง mirror อยู่ ให้สลับเป็นโหมดขยายจอ (Extend) ใน Windows Settings"),
        ["blank_source"] = ("Blank this screen while converting", "ปิดภาพจอต้นทางขณะแปลง 3D"),
        ["blank_reboot_title"] = ("Almost there", "อีกนิดเดียว"),
        ["blank_reboot_msg"] = ("Restart your PC once to finish enabling “Blank this screen while converting”.",
                                "กรุณารีสตาร์ตเครื่องหนึ่งครั้ง เพื่อเปิดใช้งาน\nโหมดปิดหน้าจอต้นทางขณะแปลง 3D ให้สมบูรณ์"),
        ["reboot_now"] = ("Restart now", "รีสตาร์ตเลย"),
        ["reboot_later"] = ("Later", "ไว้ทีหลัง"),
        ["output_title"] = ("Output Display", "จอปลายทาง"),
        ["output_empty"] = ("No output display — please connect the AR/XR glasses", "ไม่พบจอปลายทาง — กรุณาเชื่อมต่อแว่น AR/XR ก่อน"),

        // Options panel group headings
        ["preset_title"] = ("Preset", "พรีเซ็ต"),
        ["image_title"] = ("3D Image", "ภาพ 3D"),
        ["perf_title"] = ("Performance", "ประสิทธิภาพ"),
        ["monitor_title"] = ("Realtime Monitor", "มอนิเตอร์เรียลไทม์"),

        // Basic ↔ Advanced sliders: the main level label + the small +/− mode row
        ["mode_basic"] = ("Basic", "พื้นฐาน"),
        ["mode_advanced"] = ("Advanced", "ขั้นสูง"),
        ["depth_label"] = ("Depth", "ความลึก"),
        ["conv_label"] = ("Convergence", "ระนาบจอ"),
        ["smooth_label"] = ("Anti-Flicker", "ลดการกะพริบ"),
        ["fg_label"] = ("Foreground Emphasis", "การเน้นวัตถุระยะใกล้"),
        ["edgeref_label"] = ("Edge Refinement", "แก้ขอบภาพ"),
        ["off_label"] = ("Off", "ปิด"),
        ["swap_lr"] = ("Swap L/R", "สลับตา L/R"),
        // Post-Process section
        ["invert_depth"] = ("Invert Depth", "กลับด้านความลึก"),
        ["perfmode_label"] = ("Performance Mode", "โหมดการทำงาน"),
        ["perfmode_max"] = ("Maximum", "สูงสุด"),
        ["perfmode_balanced"] = ("Balanced", "สมดุล"),
        ["perfmode_efficient"] = ("Efficient", "ประหยัด"),
        ["fps_label"] = ("Max FPS", "FPS สูงสุด"),
        ["fps_max"] = ("Unlimited", "ไม่จำกัด"),
        ["capres_label"] = ("Capture Resolution", "ความละเอียดการจับภาพ"),
        ["movie_title"] = ("Motion Enhancement", "เพิ่มประสิทธิภาพของภาพเคลื่อนไหว"),
        ["format_label"] = ("3D Format", "รูปแบบการแสดงผล 3D"),
        ["res_label"] = ("Resolution", "ความละเอียดของจอภาพ"),
        ["res_fullsbs_hint"] = ("Your AR/XR glasses support Full-SBS — turn on the Full-SBS 3D mode (not Half-SBS) on the glasses for the sharpest picture.",
                                "แว่น AR/XR ของคุณ รองรับ Full-SBS กรุณาเปิดโหมด 3D แบบ Full-SBS (ไม่ใช่ Half-SBS) บนแว่น เพื่อความคมชัดที่สุด"),
        ["per_side"] = ("Actual per-side", "ความละเอียดจริงต่อข้าง"),
        ["ratio_label"] = ("Ratio", "สัดส่วนภาพ"),
        ["ratio_fit"] = ("Fit", "คงสัดส่วน"),
        ["ratio_stretch"] = ("Stretch", "ยืด"),
        ["preset_general"] = ("General", "ทั่วไป"),
        ["preset_still"] = ("Still Image", "ภาพนิ่ง"),
        ["preset_movie"] = ("Movie", "ภาพยนตร์"),
        ["preset_motion"] = ("High-Quality Movie", "ภาพยนตร์คุณภาพสูง"),

        // Bottom bar
        ["start_button"] = ("Start 3D Conversion", "เริ่มแปลง 3D"),
        ["stop_button"] = ("Stop", "หยุดแปลง 3D"),
        ["tile_capture"] = ("CAPTURE", "CAPTURE"),
        ["tile_render"] = ("RENDER", "RENDER"),
        ["tile_idle"] = ("Idle", "นิ่ง"),
        ["tile_depthfps"] = ("DEPTH", "DEPTH"),
        ["tile_depth"] = ("Depth", "ความลึก"),
        ["tile_res"] = ("Resolution", "ความละเอียด"),
        ["unit_fps"] = ("fps", "fps"),
        ["unit_capture"] = ("capture", "capture"),

        // Status badge + glasses modal
        ["badge_glasses"] = ("3D Glasses", "แว่น 3D"),
        ["g3d_title"] = ("Enable 3D Mode on your glasses", "เปิดโหมด 3D บนแว่นของคุณ"),
        ["g3d_autostart_wait"] = ("Auto-Start is on: converting will begin by itself once 3D Mode is on. Stop cancels it this time.",
                                  "เปิดเริ่มแปลงอัตโนมัติอยู่: จะเริ่มแปลงให้เองทันทีที่เปิดโหมด 3D บนแว่น กดหยุดแปลงหากยังไม่ต้องการ"),
        ["g3d_body"] = ("Please enable 3D Mode or Full-SBS on your glasses before converting.",
                        "กรุณาเปิดใช้งานโหมด 3D หรือ Full-SBS บนตัวแว่นของคุณก่อนใช้งาน"),
        ["g3d_hint"] = ("How to enable it varies by brand and model — usually a press or long-press of a button on the glasses. Check your glasses' manual, or search your model name together with “3D mode” or “SBS”.",
                        "วิธีเปิดต่างกันไปตามยี่ห้อและรุ่น โดยทั่วไปคือการกดหรือกดค้างปุ่มบนตัวแว่น — ดูจากคู่มือแว่นของคุณ หรือค้นหาด้วยชื่อรุ่นแว่นคู่กับคำว่า “3D mode” หรือ “SBS”"),
        ["g3d_dontshow"] = ("Don't show this again", "ไม่ต้องแสดงการแจ้งเตือนนี้อีก"),

        ["g3d_launch_body"] = ("Please enable 3D Mode or Full-SBS on your AR/XR glasses before starting a 3D conversion.",
                        "กรุณาเปิดใช้งานโหมด 3D หรือ Full-SBS บนแว่น AR/XR ของคุณ ก่อนเริ่มทำการแปลงภาพ 3D"),
        ["g3d_stop"] = ("Stop", "หยุดแปลง"),

        // Glasses-or-not question
        ["ask_glasses_title"] = ("Is “{0}” AR/XR glasses?", "จอ “{0}” คือแว่น AR/XR ใช่ไหม?"),
        ["ask_glasses_body"] = ("If it is AR/XR glasses, the app will pick the right 3D format before converting.",
                                "หากเป็นแว่น AR/XR แอปจะเลือกรูปแบบ 3D ให้ถูกต้องก่อนเริ่มแปลงภาพ"),
        ["ask_glasses_hint"] = ("For a regular monitor, a 3D projector or a 3D TV, answer “No” — or mark it yourself later with the glasses button after the display's name in each row.",
                                "หากเป็นจอทั่วไป โปรเจคเตอร์ หรือ ทีวี 3D ให้ตอบ “ไม่ใช่” หรือคุณสามารถกำหนดเองทีหลังได้ โดยการกดที่ปุ่มรูปแว่นหลังชื่อจอภาพในแต่ละแถว"),
        ["ask_glasses_no"] = ("No", "ไม่ใช่"),
        ["ask_glasses_yes"] = ("Yes, AR/XR glasses", "ใช่ แว่น AR/XR"),

        // First-run / continue popup
        ["g3d_continue"] = ("Continue", "ดำเนินการต่อ"),
        ["g3d_single"] = ("In single-glasses mode the app won't start converting until 3D Mode is on. Enable it on the glasses, then press Start again.",
                          "ในโหมดแว่นเดี่ยว แอปจะยังไม่เริ่มแปลงจนกว่าจะเปิดโหมด 3D — เปิดที่ตัวแว่นก่อน แล้วกดเริ่มแปลงอีกครั้ง"),
        ["g3d_ok"] = ("OK", "ตกลง"),

        // 3D confirmation panel
        ["g3d_arm_title"] = ("Enable 3D on your glasses, then press any key on the keyboard", "เปิดโหมด 3D บนแว่น แล้วกดปุ่มใดบนคีย์บอร์ดก็ได้เพื่อเริ่ม"),
        ["g3d_arm_body"] = ("Turn on 3D Mode or Full-SBS on your glasses now. Your screen may become unreadable once 3D is on — Then press any key on the keyboard to start converting.",
                            "เปิด 3D Mode หรือ Full-SBS บนแว่นตอนนี้ — เมื่อเปิดโหมด 3D จอภายในแว่นของคุณอาจจะมีภาพซ้อน จนอ่านตัวอักษรบนจอภาพไม่ออก จากนั้นให้กดปุ่มใดก็ได้บนคีย์บอร์ดเพื่อเริ่มแปลงภาพ"),

        // Capability detection — the headset exposes no 3840×1080 SBS mode
        // (usually a cable or port bandwidth issue), so the app offers a
        // downgrade to Half-SBS.
        ["cable_title"] = ("3D Full-SBS mode not found on your glasses", "ไม่พบโหมดภาพ 3D Full-SBS บนแว่นของคุณ"),
        ["cable_body"] = ("No full-resolution 3D Full-SBS mode (3840×1080) was found from your glasses. This is usually caused by a cable or port with insufficient bandwidth — an HDMI 1.4 cable, an adapter, or a dock — the problem may come from your connection hardware.",
                          "ระบบไม่พบโหมดภาพ 3D Full-SBS เต็มความละเอียด (3840×1080) จากแว่นของคุณ มักเกิดจากสายหรือพอร์ตที่แบนด์วิดท์ไม่พอ เช่น สาย HDMI 1.4, adapter หรือ dock — ปัญหาอาจเกิดจากอุปกรณ์การเชื่อมต่อของคุณ"),
        ["cable_options"] = ("There are 2 options to fix it:", "ทางเลือกในการแก้ไข มี 2 ทาง:"),
        ["cable_fix_title"] = ("To enable 3D Full-SBS mode:", "เพื่อเปิดใช้งานโหมด 3D Full-SBS:"),
        ["cable_fix_body"] = ("Connect the glasses directly to a USB-C port that supports DisplayPort Alt Mode (DP 1.2 or newer) — data-only USB-C ports cannot output video — or switch to an HDMI 2.0 or newer cable, then turn 3D Mode off and on again on the glasses.",
                              "ต่อแว่นเข้าเครื่องโดยตรงผ่านพอร์ต USB-C ที่รองรับ DisplayPort Alt Mode (DP 1.2 ขึ้นไป) — พอร์ต USB-C ที่เป็น data-only จะส่งภาพไม่ได้ — หรือเปลี่ยนเป็นสาย HDMI 2.0 ขึ้นไป จากนั้นปิด-เปิดโหมด 3D ที่แว่นใหม่อีกครั้ง"),
        ["cable_keep_title"] = ("Keep using your current cable:", "ใช้งานต่อด้วยสายเดิม:"),
        ["cable_keep_body"] = ("Switch to Half-SBS, which may work with your current cable (a normal 3D picture, but per-eye sharpness is lower than Full-SBS — Ratio is set to Stretch for you).",
                               "สลับเป็นโหมด Half-SBS ซึ่งมีโอกาสใช้ได้กับสายปัจจุบันของคุณ (ภาพ 3D ปกติ แต่ความคมชัดต่อตาลดลงจาก Full-SBS — แอปจะปรับสัดส่วนภาพเป็น Stretch ให้อัตโนมัติ)"),
        ["cable_half_start"] = ("Use Half-SBS and start", "ใช้ Half-SBS แล้วเริ่มแปลง"),

        // Full-SBS is required, but the headset doesn't expose it.
        ["cable_arm_title"] = ("Full-resolution 3D mode not found", "ไม่พบโหมดภาพ 3D เต็มความละเอียด"),
        ["cable_arm_body"] = ("No full-resolution 3D mode (3840×1080) was found from your glasses. This is usually caused by a cable or port with insufficient bandwidth — an HDMI 1.4 cable, an adapter, or a dock — not an app error.",
                              "ระบบไม่พบโหมดภาพ 3D เต็มความละเอียด (3840×1080) จากแว่นของคุณ มักเกิดจากสายหรือพอร์ตที่แบนด์วิดท์ไม่พอ เช่น สาย HDMI 1.4, adapter หรือ dock — ไม่ใช่ความผิดพลาดของแอป"),
        ["cable_arm_remedy"] = ("Full-SBS needs enough link bandwidth. Connect the glasses directly to a USB-C port that supports DisplayPort Alt Mode (DP 1.2 or newer) — data-only USB-C ports cannot output video — or switch to an HDMI 2.0 or newer cable, then turn 3D Mode off and on again on the glasses. Or set 3D Format to Half-SBS (lower per-eye sharpness, but works with your current cable).",
                                "Full-SBS ต้องการแบนด์วิดท์ของสายที่เพียงพอ — ต่อแว่นเข้าเครื่องโดยตรงผ่านพอร์ต USB-C ที่รองรับ DisplayPort Alt Mode (DP 1.2 ขึ้นไป) — พอร์ต USB-C ที่เป็น data-only จะส่งภาพไม่ได้ — หรือเปลี่ยนเป็นสาย HDMI 2.0 ขึ้นไป จากนั้นปิด-เปิดโหมด 3D ที่แว่นใหม่อีกครั้ง หรือเลือก 3D Format เป็น Half-SBS (ภาพคมชัดต่อข้างลดลง แต่ใช้ได้กับสายปัจจุบัน)"),
        ["g3d_half_arm_title"] = ("Set your 3D display to Side-by-Side, then press any key on the keyboard", "ตั้งจอ 3D เป็น Side-by-Side แล้วกดปุ่มใดบนคีย์บอร์ดก็ได้เพื่อเริ่ม"),
        ["g3d_half_arm_body"] = ("Switch your 3D projector or TV to Side-by-Side (SBS) 3D mode now. The picture may become doubled and unreadable once it is on — then press any key on the keyboard to start converting. The app will send a Half-SBS picture to this display and move your whole desktop onto it.",
                                 "เปิดโหมด 3D แบบ Side-by-Side (SBS) บนโปรเจคเตอร์หรือทีวี 3D ของคุณตอนนี้ — เมื่อเปิดแล้วภาพบนจออาจซ้อนกันจนอ่านไม่ออก จากนั้นกดปุ่มใดก็ได้บนคีย์บอร์ดเพื่อเริ่มแปลง แอปจะส่งภาพแบบ Half-SBS ไปยังจอนี้ และย้ายเดสก์ท็อปทั้งหมดมาแสดงบนจอนี้"),
        ["g3d_half_hint"] = ("How to enable it varies by brand and model, usually in the device's 3D menu. Check the manual, or search your model name together with “3D SBS”.",
                             "วิธีเปิดต่างกันไปตามยี่ห้อและรุ่น โดยทั่วไปอยู่ในเมนู 3D ของอุปกรณ์ ดูจากคู่มือ หรือค้นหาชื่อรุ่นคู่กับคำว่า “3D SBS”"),
        ["g3d_half_hotkey"] = ("If the picture becomes unusable, press (Ctrl + Alt + S) to stop converting.",
                               "หากภาพแสดงผลผิดปกติจนใช้งานไม่ได้ ให้กด (Ctrl + Alt + S) เพื่อหยุดแปลง"),
        ["g3d_nowide_title"] = ("No Full-SBS mode on this display", "ไม่พบโหมด Full-SBS บนจอนี้"),
        ["g3d_nowide_body"] = ("{0} has no Full-SBS mode — only AR/XR glasses have one. A projector or 3D TV can still show 3D in Half-SBS: switch the device to its Side-by-Side (SBS) 3D mode now (the picture may become doubled and unreadable), then press any key on the keyboard to start. 3D Format will be set to Half-SBS for you automatically.",
                               "{0} ไม่พบโหมดภาพ Full-SBS ซึ่งมีเฉพาะในแว่น AR/XR โปรเจคเตอร์ หรือ ทีวี 3D แต่ยังสามารถแสดง 3D แบบ Half-SBS ได้: เปิดโหมด 3D แบบ Side-by-Side (SBS) ที่ตัวอุปกรณ์ตอนนี้ (ภาพอาจซ้อนกันจนอ่านไม่ออก) แล้วกดปุ่มใดก็ได้บนคีย์บอร์ดเพื่อเริ่ม แอปจะตั้ง 3D Format เป็น Half-SBS ให้อัตโนมัติ"),
        ["cable_banner"] = ("Running in Half-SBS — no Full-SBS mode found from the glasses; possibly an unsupported cable or port.",
                            "กำลังทำงานแบบ Half-SBS — ไม่พบโหมด Full-SBS จากแว่น อาจเกิดจากสายหรือพอร์ตที่ไม่รองรับ"),
        ["slow_gpu_banner"] = ("This computer's GPU is rather slow at processing the 3D picture — please lower the display resolution, switch to Half-SBS, or use a lower Max fps",
                               "GPU ของคอมพิวเตอร์เครื่องนี้ มีความเร็วในการประมวลผลภาพ 3D ค่อนข้างช้า — กรุณาลดความละเอียดของหน้าจอ, เปลี่ยนเป็นโหมด Half-SBS หรือใช้ Max fps ที่ต่ำลง"),
        ["g3d_arm_cancel"] = ("Cancel", "ยกเลิก"),
        ["g3d_arm_start"] = ("Start converting", "เริ่มแปลง"),

        // Single-glasses mode panel (virtual display driver)
        ["single_glasses"] = ("Single-glasses mode", "โหมดแว่นเดี่ยว"),
        ["vd_failed"] = ("Could not create the working screen for single-glasses mode", "สร้างจอทำงานสำหรับโหมดแว่นเดี่ยวไม่สำเร็จ"),
        ["vdd_title"] = ("Install the virtual display driver", "ติดตั้งไดรเวอร์จอเสมือน"),
        ["vdd_body"] = ("Single-glasses mode needs a virtual display driver, installed once with administrator permission. The driver is bundled with the app.",
                        "โหมดแว่นเดี่ยวต้องติดตั้งไดรเวอร์จอเสมือนหนึ่งครั้ง โดยใช้สิทธิ์ผู้ดูแลระบบ (Administrator)"),
        ["vdd_hint"] = ("Windows will show a permission prompt (UAC). If you decline, the switch turns back off — flip it again to retry.",
                        "Windows จะแสดงหน้าต่างขอสิทธิ์ (UAC) หากปฏิเสธ สวิตช์จะกลับเป็นปิด — เปิดสวิตช์อีกครั้งเพื่อลองใหม่"),
        ["vdd_install"] = ("Install", "ติดตั้ง"),
        ["vdd_cancel"] = ("Cancel", "ยกเลิก"),
        ["vdd_fail_title"] = ("Driver installation failed", "ติดตั้งไดรเวอร์ไม่สำเร็จ"),
        ["vdd_fail_body"] = ("The virtual display driver was not installed (permission declined or an error occurred). Single-glasses mode stays off — flip the switch again to retry.",
                             "ไดรเวอร์จอเสมือนยังไม่ถูกติดตั้ง (ปฏิเสธสิทธิ์หรือเกิดข้อผิดพลาด) โหมดแว่นเดี่ยวจะยังปิดอยู่ — เปิดสวิตช์อีกครั้งเพื่อลองใหม่"),
        ["st_vdd_install"] = ("Installing the virtual display driver…", "กำลังติดตั้งไดรเวอร์จอเสมือน…"),
        ["vdd_up_title"] = ("Virtual display driver update", "อัปเดตไดรเวอร์จอเสมือน"),
        ["vdd_up_body"] = ("This version of Selrivio includes a newer virtual display driver ({0} → {1}). The update takes a moment and may ask for administrator permission (UAC).",
                          "แอปรุ่นนี้มาพร้อมไดรเวอร์จอเสมือนเวอร์ชันใหม่ ({0} → {1}) การอัปเดตใช้เวลาไม่นาน และอาจจะต้องใช้สิทธิ์ผู้ดูแลระบบ (UAC)"),
        ["vdd_up_body_settings"] = ("The update takes a moment and may ask for administrator permission (UAC).",
                                   "การอัปเดตใช้เวลาไม่นาน และอาจจะต้องใช้สิทธิ์ผู้ดูแลระบบ (UAC)"),
        ["vdd_up_install"] = ("Update", "อัปเดต"),
        ["vdd_up_later"] = ("Later", "ไว้ทีหลัง"),
        ["vdd_up_retry"] = ("The update didn't complete — please try again.", "อัปเดตไม่สำเร็จ — กรุณาลองอีกครั้ง"),
        ["vdd_up_fail"] = ("The driver update failed — the app keeps using the current driver version.", "อัปเดตไดรเวอร์ไม่สำเร็จ — แอปจะใช้ไดรเวอร์เวอร์ชันเดิมต่อไป"),

        // Banners
        ["mirror_banner"] = ("Screen mirroring is on — the app needs two separate displays. Set the glasses to \"Extended display\" instead.",
                             "จอกำลัง mirror อยู่ — แอปต้องใช้ 2 จอแยกกัน เปลี่ยนการตั้งค่าแว่นเป็นโหมดขยายจอแทน (Extended)"),
        ["glasses_main_banner"] = ("The glasses are set as the MAIN display — make other monitor as the MAIN display instead.", "แว่นถูกตั้งเป็นจอหลัก (MAIN) — ตั้งมอนิเตอร์อื่นเป็นจอหลักแทน"),
        ["screen_off_banner"] = ("A connected display is switched off — switch to \"Extended display\" instead.", "มีจอที่เชื่อมต่ออยู่ แต่ถูกปิดการแสดงผล — เปลี่ยนการตั้งค่าเป็นโหมดการขยายจอแทน (Extended)"),
        ["restore_extended"] = ("Extend All", "ขยายทุกจอ"),
        ["open_display_settings"] = ("Open Settings", "เปิดตั้งค่า"),
        ["login_tip"] = ("Sign In", "เข้าสู่ระบบ"),
        ["guide_tip"] = ("User Guide", "คู่มือการใช้งาน"),

        // About + update check
        ["about_tip"] = ("About Selrivio", "เกี่ยวกับ Selrivio"),
        ["about_guide"] = ("User Guide", "คู่มือการใช้งาน"),
        ["about_website"] = ("Visit Website", "เข้าสู่เว็บไซต์"),
        ["about_terms"] = ("Terms of Use", "ข้อกำหนดการใช้งาน"),
        ["about_privacy"] = ("Privacy Policy", "นโยบายความเป็นส่วนตัว"),
        ["update_check"] = ("Check for Update", "ตรวจสอบอัปเดต"),
        ["update_checking"] = ("Checking…", "กำลังตรวจสอบ…"),
        ["update_uptodate"] = ("You're on the latest version", "คุณใช้เวอร์ชันล่าสุดแล้ว"),
        ["update_failed"] = ("Couldn't check — try again", "ตรวจสอบไม่สำเร็จ ลองใหม่อีกครั้ง"),
        ["update_msg"] = ("A new version is available", "มีเวอร์ชันใหม่พร้อมให้อัปเดต"),
        ["update_detail"] = ("Selrivio {0} is ready to download — you're on {1}.", "Selrivio เวอร์ชัน {0} พร้อมให้ดาวน์โหลดแล้ว — เวอร์ชันปัจจุบันของคุณคือ {1}"),
        ["update_open"] = ("Open Download Page", "ไปหน้าดาวน์โหลด"),
        ["update_later"] = ("Later", "ภายหลัง"),
        ["update_now"] = ("Update Now", "อัปเดตเลย"),
        ["update_downloading"] = ("Downloading…", "กำลังดาวน์โหลด…"),
        ["update_downloading_pct"] = ("Downloading… {0}%", "กำลังดาวน์โหลด… {0}%"),
        ["update_installing"] = ("Installing… the app will restart automatically", "กำลังติดตั้ง… แอปจะรีสตาร์ทให้อัตโนมัติ"),
        ["update_auto_failed"] = ("Automatic update didn't go through — you can download the new version from the website instead.",
                                  "อัปเดตอัตโนมัติไม่สำเร็จ — ดาวน์โหลดเวอร์ชันใหม่จากหน้าเว็บแทนได้เลย"),
        ["update_changelog"] = ("See what's new in this version (Changelog)", "ดูรายละเอียดการอัปเดตเวอร์ชันนี้ (Changelog)"),
        ["compact_tip"] = ("Collapse to icon sidebar", "แสดงหน้าต่างแบบย่อ"),
        ["pin_tip"] = ("Pin on top", "แสดงแอปบนสุดของหน้าจอเสมอ"),
        ["sb_pin_tip"] = ("Pin on top", "แสดงแอปบนสุดของหน้าจอเสมอ"),
        ["sb_edge_tip"] = ("Drag to expand the full panel", "ลากออกจากขอบเพื่อขยายกลับเป็นแผงควบคุมเต็ม"),
        ["lang_tip"] = ("Switch language to Thai", "เปลี่ยนภาษาเป็น English"),
        ["expand_tip"] = ("Expand window", "ขยายหน้าต่างเต็ม"),
        ["sb_source_tip"] = ("Source Display", "จอต้นทาง"),
        ["sb_monitor_tip"] = ("Realtime Monitor", "มอนิเตอร์เรียลไทม์"),
        ["sb_start_tip"] = ("Start 3D", "เริ่มแปลง 3D"),
        ["sb_stop_tip"] = ("Stop", "หยุดแปลง"),
        ["fps_tile_tip"] = ("Render fps", "Render fps"),
        ["auto_mode"] = ("Auto", "Auto"),

        // Status bar labels
        ["st_ready"] = ("Ready", "พร้อมเริ่มทำงาน"),
        ["st_ready_autostart"] = ("Ready — will start converting when glasses are connected", "พร้อม จะเริ่มแปลงเองเมื่อเชื่อมต่อแว่น"),
        ["st_autostart_wait"] = ("Waiting for 3D Mode on the glasses — converting will start automatically", "รอเปิดโหมด 3D บนแว่น แล้วจะเริ่มแปลงให้เอง"),
        ["st_starting"] = ("Starting…", "กำลังเริ่ม…"),
        ["st_loading"] = ("Loading depth model…", "กำลังโหลดโมเดลความลึก…"),
        ["st_switching"] = ("Switching display mode…", "กำลังสลับโหมดจอ…"),
        ["st_running"] = ("Converting to 3D SBS", "กำลังแปลง 3D SBS"),
        ["st_negotiating"] = ("Finding the right display resolution — please wait…", "กำลังค้นหาความละเอียดหน้าจอที่เหมาะสม กรุณารอสักครู่…"),
        ["st_waiting_output"] = ("Output/glasses unplugged — will resume when reconnected", "จอปลายทาง/แว่นหลุด — จะทำงานต่อเมื่อเชื่อมต่ออุปกรณ์กลับ"),
        ["st_waiting_source"] = ("Source display unplugged — will resume when reconnected", "จอต้นทางหลุด — จะทำงานต่อเมื่อเชื่อมต่ออุปกรณ์กลับ"),
        ["st_reconnecting"] = ("Capture stopped — reconnecting…", "การจับภาพหยุด — กำลังเชื่อมต่อใหม่…"),
        ["st_need_g3d"] = ("Enable 3D Mode / Full-SBS on your glasses, then press Start again. For a 3D projector or TV, set 3D Format to Half-SBS instead.",
                           "เปิด 3D Mode หรือ Full-SBS บนแว่นก่อน แล้วกดเริ่มแปลงอีกครั้ง หรือหากใช้โปรเจคเตอร์/ทีวี 3D ให้เลือก 3D Format เป็น Half-SBS"),
        ["st_error"] = ("Error", "ผิดพลาด"),
        ["st_ort_missing"] = ("Depth engine failed to load — please reinstall Selrivio, or install the Microsoft Visual C++ Redistributable (x64)",
                              "โหลดเอนจินความลึกไม่สำเร็จ — กรุณาติดตั้ง Selrivio ใหม่ หรือติดตั้ง Microsoft Visual C++ Redistributable (x64)"),

        // About modal
        ["about_tagline"] = ("Real-Time AI 2D to 3D SBS Conversion", "Real-Time AI 2D to 3D SBS Conversion"),

        // Tooltips
        ["rotate_tip"] = ("Rotate sidebar (vertical/horizontal)", "หมุนแถบด้านข้างเป็นแนวนอน/แนวตั้ง"),
        ["drag_tip"] = ("Drag to move the window", "ลากเพื่อย้ายตำแหน่งหน้าต่าง"),

        // Status / error messages from the license + login flow.
        ["lic_activating"] = ("Activating this device…", "กำลังเปิดใช้งานอุปกรณ์นี้…"),
        ["lic_verify_failed"] = ("License verification failed", "ตรวจสอบ license ไม่สำเร็จ"),
        ["lic_generic_error"] = ("Something went wrong", "เกิดข้อผิดพลาด"),
        ["lic_revoked"] = ("Signed in on another device — reactivate to continue", "มีการใช้งานบนอุปกรณ์อื่น — เปิดใช้งานใหม่เพื่อใช้ต่อ"),
        ["lic_wait_cooldown"] = ("Please wait for the cooldown to finish", "กรุณารอ cooldown ให้ครบก่อน"),
        ["lic_grant_verify_failed"] = ("Couldn't verify the convert permit", "ตรวจสอบสิทธิ์การแปลงไม่สำเร็จ"),
        ["lic_permit_expired"] = ("Convert permit expired — stopped", "สิทธิ์การแปลงหมดอายุ — หยุดแล้ว"),
        ["lic_start_failed"] = ("Couldn't start — try again", "เริ่มไม่สำเร็จ ลองใหม่"),
        ["lic_lost_connection"] = ("Lost connection — conversion stopped", "การเชื่อมต่อหลุด — หยุดแปลงแล้ว"),
        ["lic_free_session_ended"] = ("Free 5-minute session ended — cooldown before converting again", "หมดรอบฟรี 5 นาที — รอ cooldown ก่อนแปลงใหม่"),
        ["lic_trial_ended"] = ("Trial ended — press Start to continue on the free tier", "หมดช่วงทดลอง — กด Start เพื่อใช้ต่อแบบรุ่นฟรี"),
        ["err_invalid_credentials"] = ("Wrong email or password", "อีเมลหรือรหัสผ่านไม่ถูกต้อง"),
        ["err_email_not_verified"] = ("Please verify your email first", "กรุณายืนยันอีเมลก่อน"),
        ["err_mfa_invalid"] = ("Incorrect code — try again", "รหัสไม่ถูกต้อง ลองใหม่"),
        ["err_device_limit"] = ("This account is active on another device", "บัญชีนี้กำลังใช้งานอยู่บนอุปกรณ์อื่น"),
        ["err_cooldown"] = ("Convert cooldown is active", "กำลังอยู่ในช่วง cooldown"),
        ["err_rate_limited"] = ("Too many attempts — wait a moment", "พยายามหลายครั้งเกินไป รอสักครู่"),
        ["err_offline"] = ("Can't reach the server", "เชื่อมต่อเซิร์ฟเวอร์ไม่ได้"),

        // License state
        ["plan_trial"] = ("Trial", "ทดลองใช้"),
        ["plan_trial_days"] = ("Trial · {0}d left", "ทดลองใช้ · เหลือ {0} วัน"),
        ["plan_paid"] = ("Full License", "License เต็ม"),
        ["plan_free"] = ("Free Tier", "รุ่นฟรี"),
        ["plan_none"] = ("Not signed in", "ยังไม่เข้าสู่ระบบ"),
        ["plan_not_activated"] = ("Not activated", "ยังไม่ได้ Activate"),

        // Trial banner + upgrade prompt
        ["banner_trial_today"] = ("Trial ends today", "ทดลองใช้หมดวันนี้"),
        ["banner_trial_days"] = ("Free Trial · {0} day{1} left", "ทดลองใช้ฟรี · เหลืออีก {0} วัน"),
        ["banner_trial_sub"] = ("Ends {0}", "สิ้นสุด {0}"),
        ["banner_free_title"] = ("Free Tier", "รุ่นฟรี"),
        ["upgrade"] = ("Upgrade", "อัปเกรด"),
        ["trial_ends_line"] = ("Trial ends {0}", "การทดลองใช้ สิ้นสุด {0}"),

        // Inline login form
        ["login_title"] = ("Sign In to Selrivio", "เข้าสู่ระบบ Selrivio"),
        ["login_email"] = ("Email", "อีเมล"),
        ["login_password"] = ("Password", "รหัสผ่าน"),
        ["login_button"] = ("Login", "เข้าสู่ระบบ"),
        ["login_register"] = ("Register", "สมัครสมาชิก"),
        ["login_forgot"] = ("Forgot Password", "ลืมรหัสผ่าน"),
        ["login_showpass"] = ("Show/hide password", "แสดง/ซ่อนรหัสผ่าน"),
        ["login_err_email"] = ("Please enter your email", "กรุณากรอกอีเมล"),
        ["login_err_password"] = ("Please enter your password", "กรุณากรอกรหัสผ่าน"),
        ["login_unexpected"] = ("Unexpected response", "การตอบกลับผิดปกติ"),

        // Inline two-step verification form
        ["mfa_prompt"] = ("Enter the 6-digit code from your authenticator app", "กรอกรหัส 6 หลักจากแอป Authenticator"),
        ["mfa_placeholder"] = ("6-digit code or backup code", "รหัส 6 หลัก หรือรหัสสำรอง"),
        ["mfa_verify"] = ("Verify", "ยืนยัน"),
        ["mfa_back"] = ("Back to sign in", "กลับไปหน้าเข้าสู่ระบบ"),
        ["mfa_expired"] = ("Sign-in expired — please try again", "การเข้าสู่ระบบหมดอายุ ลองใหม่"),
        ["lic_session_expired"] = ("Session expired — please sign in again", "เซสชันหมดอายุ — กรุณาเข้าสู่ระบบใหม่"),

        // EULA gate
        ["eula_title"] = ("Before you continue", "ก่อนเริ่มใช้งาน"),
        ["eula_body"] = ("Please review and accept the End User License Agreement (EULA) to keep using Selrivio.",
                         "โปรดอ่านและยอมรับข้อตกลงการอนุญาตให้ใช้สิทธิ (EULA) เพื่อใช้งาน Selrivio ต่อ"),
        ["eula_version"] = ("EULA Version {0}", "EULA เวอร์ชัน {0}"),
        ["eula_open"] = ("Open the Full EULA", "เปิด EULA ฉบับเต็ม"),
        ["eula_accept"] = ("Accept & Continue", "ยอมรับและใช้งานต่อ"),
        ["eula_saving"] = ("Saving…", "กำลังบันทึก…"),
        ["eula_decline"] = ("Decline & Quit", "ไม่ยอมรับและปิดแอป"),
        ["eula_mismatch"] = ("The agreement was just updated — please review it again, then accept.",
                             "ข้อตกลงเพิ่งมีการอัปเดต — กรุณาเปิดอ่านอีกครั้ง แล้วกดยอมรับ"),

        // Account rows
        ["acct_signed_in"] = ("Signed in to Selrivio", "เข้าสู่ระบบ Selrivio แล้ว"),
        ["acct_license"] = ("License", "License"),
        ["acct_trial_ends"] = ("Trial ends", "ทดลองใช้สิ้นสุด"),
        ["acct_this_computer"] = ("This computer", "เครื่องนี้"),
        ["acct_activated"] = ("Activated", "เปิดใช้งานแล้ว"),
        ["acct_not_activated"] = ("Not activated", "ยังไม่ได้เปิดใช้งาน"),
        ["acct_activate_hint"] = ("This computer isn't activated yet — activate it to start converting.",
                                  "เครื่องนี้ยังไม่ได้เปิดใช้งาน — เปิดใช้งานเพื่อเริ่มแปลงภาพ 3D"),
        ["plan_trial_name"] = ("Free Trial", "ทดลองใช้ฟรี"),
        ["login_signout"] = ("Sign Out", "ออกจากระบบ"),
        ["login_manage"] = ("Manage account on the website", "จัดการบัญชีบนเว็บ"),
        ["login_manage_devices"] = ("Manage your device", "จัดการอุปกรณ์ของคุณ"),

        // License manager
        ["lic_activate_device"] = ("Activate on this device", "เปิดใช้งานบนเครื่องนี้"),
        ["lic_use_device"] = ("Use on this device", "ย้ายมาใช้เครื่องนี้"),
        ["lic_switch_confirm"] = ("Move the license to this device? The other device will be signed out of converting.", "ย้ายมาใช้งานบนเครื่องนี้? เครื่องเดิมจะถูกตัดการใช้งาน"),

        // Tab/page nav chrome (page titles, settings links)
        ["settings_tip"] = ("Settings", "ตั้งค่า"),
        ["settings_title"] = ("Settings", "ตั้งค่า"),
        ["settings_back"] = ("Back", "กลับ"),
        ["page_account"] = ("Account", "บัญชีผู้ใช้"),
        ["page_general"] = ("General", "ทั่วไป"),
        ["page_about"] = ("About", "เกี่ยวกับแอป"),
        ["page_report"] = ("Report a Problem", "แจ้งปัญหา"),

        // Report a Problem page
        ["report_intro"] = ("Describe the problem — attaching the diagnostic log helps our team analyze the issue and assist you much faster. The file holds only display names, display resolutions and the app's working status; no screenshots or personal data of yours ever leave the app.", "อธิบายปัญหาที่พบ — การแนบไฟล์ log จะช่วยให้ทางทีมงานสามารถวิเคราะห์ปัญหาและให้การช่วยเหลือกับคุณได้รวดเร็วขึ้น โดยไฟล์จะเก็บเพียงข้อมูลชื่อจอภาพ ความละเอียดจอภาพ และสถานะการทำงานของแอป ไม่มีการบันทึกภาพหน้าจอหรือข้อมูลส่วนตัวใดๆของคุณส่งออกไปภายนอกแอป"),
        ["report_email"] = ("Email for follow-up", "อีเมลสำหรับติดต่อกลับ"),
        ["report_email_ph"] = ("you@example.com", "you@example.com"),
        ["report_details"] = ("Details", "รายละเอียด"),
        ["report_details_ph"] = ("What happened, and what were you doing at the time? (e.g. your glasses model)", "เกิดอะไรขึ้น และตอนนั้นกำลังทำอะไรอยู่? (เช่น รุ่นแว่นที่ใช้)"),
        ["report_attach"] = ("Attach the diagnostic log", "แนบไฟล์ log สำหรับวิเคราะห์ปัญหา"),
        ["report_show_log"] = ("Show log file", "เปิดดูไฟล์ log"),
        ["report_send"] = ("Send report", "ส่งรายงาน"),
        ["report_sending"] = ("Sending…", "กำลังส่ง…"),
        ["report_sent"] = ("Your report was sent. Our team will look into the issue for you as soon as possible.", "ส่งรายงานเรียบร้อยแล้ว ทางทีมงานจะทำการตรวจสอบปัญหาให้กับคุณโดยเร็วที่สุด"),
        ["report_rate_limited"] = ("Too many reports in a row — please try again later.", "ส่งรายงานติดกันมากเกินไป กรุณาลองใหม่อีกครั้งในภายหลัง"),
        ["report_failed"] = ("Couldn't send the report — check your internet connection or try again later.", "ส่งรายงานไม่สำเร็จ กรุณาตรวจสอบการเชื่อมต่ออินเทอร์เน็ต หรือ ลองใหม่อีกครั้งในภายหลัง"),

        // General page settings rows
        ["gen_language"] = ("Language", "ภาษา"),
        ["gen_pin"] = ("Pin on top", "แสดงแอปบนสุดของหน้าจอเสมอ"),
        ["gen_pin_sub"] = ("Keep the panel above other apps", "ให้แผงควบคุมอยู่เหนือแอปอื่นเสมอ"),
        ["autostart_label"] = ("Auto-Start", "เริ่มแปลงอัตโนมัติ"),
        ["autostart_tip"] = ("Start converting automatically when AR/XR glasses are connected", "เริ่มแปลงอัตโนมัติเมื่อเชื่อมต่อแว่น AR/XR"),
        ["gen_autostart"] = ("Auto-Start", "เริ่มแปลงอัตโนมัติ"),
        ["gen_autostart_sub"] = ("Start converting automatically when AR/XR glasses are connected (normal mode only)", "เริ่มแปลงอัตโนมัติเมื่อเชื่อมต่อแว่น AR/XR (เฉพาะโหมดแปลงปกติ)"),
        ["gen_autostart_sub_locked"] = ("Start converting automatically when AR/XR glasses are connected — not available in Free mode", "เริ่มแปลงอัตโนมัติเมื่อเชื่อมต่อแว่น AR/XR — ใช้ไม่ได้ในโหมดฟรี"),
        ["gen_monitor"] = ("Realtime monitor", "มอนิเตอร์เรียลไทม์"),
        ["gen_monitor_sub"] = ("Live fps / resolution strip on the panel", "แถบแสดง fps / ความละเอียดแบบเรียลไทม์"),
        ["lang_toggle_tip"] = ("Language", "ภาษา"),

        // Interactive guide (hover-tooltip overlay)
        ["guide_welcome_title"] = ("Interactive Guide", "คู่มือแบบโต้ตอบ"),
        ["guide_welcome_hint"] = ("Hover over any control to get guidance on setting it.", "เลื่อนเมาส์ไปที่ตัวเลือกใดก็ได้ เพื่อคำแนะนำการตั้งค่าตัวเลือกนั้นๆ"),
        ["guide_recommend"] = ("RECOMMENDED", "แนะนำ"),
        ["guide_high"] = ("Too high", "ปรับสูงเกินไป"),
        ["guide_low"] = ("Too low", "ปรับต่ำเกินไป"),
        ["guide_dialog_tip"] = ("Guide Dialog", "กล่องคู่มือแนะนำ"),
        ["gen_guide"] = ("Guide Dialog", "กล่องคู่มือแนะนำ"),
        ["gen_guide_sub"] = ("A panel that shows tips for adjusting settings in advanced mode", "กล่องแนะนำการปรับค่าในโหมดขั้นสูง"),
        ["gen_launch_reminder"] = ("3D reminder at launch", "แสดงหน้าต่างเตือนเปิดโหมด 3D ตอนเปิดแอป"),
        ["gen_launch_reminder_sub"] = ("Show the enable-3D reminder when the app opens", "แสดงหน้าต่างเตือนให้เปิดโหมด 3D บนแว่นเมื่อเปิดแอป"),

        // Compact strip labels
        ["strip_format"] = ("3D FORMAT", "รูปแบบ 3D"),
        ["strip_res"] = ("RESOLUTION", "ความละเอียด"),
        ["strip_depth"] = ("DEPTH", "ความลึก"),
        ["strip_capture"] = ("CAPTURE", "จับภาพ"),
        ["strip_render"] = ("RENDER", "เรนเดอร์"),

        // System tray menu
        ["tray_preset"] = ("Preset", "พรีเซ็ต"),
        ["tray_source"] = ("Source Display", "จอต้นทาง"),
        ["tray_output"] = ("Output Display (Glasses)", "จอปลายทาง (แว่น)"),
        ["tray_image"] = ("3D Image", "ภาพ 3D"),
        ["tray_auto_conv"] = ("Auto Convergence", "Convergence อัตโนมัติ"),
        ["tray_auto_smooth"] = ("Auto Smoothing", "ความนิ่งอัตโนมัติ"),
        ["tray_smooth"] = ("Depth Smoothing", "ความนิ่งของ Depth"),
        ["tray_movie"] = ("Motion Enhancement", "เพิ่มประสิทธิภาพของภาพเคลื่อนไหว"),
        ["tray_blank"] = ("Blank source screen while converting", "ปิดภาพจอต้นทางขณะแปลง 3D"),
        ["tray_lang"] = ("Language", "ภาษา"),
        ["tray_open"] = ("Open Selrivio", "เปิดหน้าต่าง Selrivio"),
        ["tray_quit"] = ("Quit Selrivio", "ออกจาก Selrivio"),
        ["tray_start"] = ("Start 3D", "เริ่มแปลง 3D"),
        ["tray_stop"] = ("Stop", "หยุดแปลง"),

        // Remote Screen (smartphone mirroring)
        ["st_waiting_remote"] = ("Waiting for the smartphone — will resume when it reconnects", "รอการเชื่อมต่อ Smartphone — จะกลับมาทำงานเมื่อเชื่อมต่ออีกครั้ง"),
        ["remote_title"] = ("Remote Screen", "Remote Screen"),
        ["remote_subtitle"] = ("Stream 3D to your smartphone", "ส่งภาพ 3D ไปยัง Smartphone"),
        ["remote_no_phone"] = ("No smartphone found — please check the Wi-Fi connection", "ไม่พบ Smartphone — กรุณาตรวจสอบการเชื่อมต่อ Wi-Fi"),
        ["remote_no_glasses"] = ("The smartphone doesn't detect the glasses", "Smartphone ไม่พบการเชื่อมต่อของแว่น"),
        ["remote_confirm_hint"] = ("Confirm the device in the pairing window", "ยืนยันอุปกรณ์ในหน้าต่างการเชื่อมต่อ"),
        ["remote_dropped"] = ("Connection lost", "การเชื่อมต่อหลุด"),
        ["remote_show_qr"] = ("Show QR", "แสดง QR"),
        ["remote_retry"] = ("Retry", "ลองใหม่"),
        ["remote_manage"] = ("Manage Devices", "จัดการอุปกรณ์"),
        ["remote_bitrate"] = ("Bitrate", "Bitrate"),

        // Remote Screen — first-time pairing wizard
        ["remote_wiz_title"] = ("Remote Screen — stream to your smartphone", "Remote Screen — ส่งภาพ 3D ไปยัง Smartphone"),
        ["remote_step1"] = ("Install the Selrivio Remote app on your smartphone — download it at www.selrivio.com/product.", "ติดตั้งแอป Selrivio Remote บน Smartphone — สามารถดาวน์โหลดได้ที่ www.selrivio.com/product"),
        ["remote_step2"] = ("The smartphone must be on the same Wi-Fi as this computer (5 GHz Wi-Fi recommended for a better signal), then connect the AR glasses to the smartphone's USB-C port.", "Smartphone ที่ใช้งาน จะต้องเชื่อมต่อ Wi-Fi วงเดียวกับเครื่องคอมพิวเตอร์นี้ (แนะนำให้ใช้สัญญาณ Wi-Fi 5 GHz เพื่อสัญญาณที่ดีกว่า) จากนั้นให้เชื่อมต่อแว่น AR เข้ากับ Smartphone ผ่านพอร์ต USB-C"),
        ["remote_step3"] = ("Scan this QR with the smartphone's camera and open the link — or type the IP and PIN shown in this Selrivio window directly into the Selrivio Remote app on the smartphone.", "ทำการสแกน QR นี้ ด้วยกล้องของ Smartphone แล้วเปิดลิงก์ — หรือกรอกข้อมูล IP และ PIN ที่แสดงอยู่บนหน้าต่างแอป Selrivio ของคอมพิวเตอร์ ลงไปในแอป Selrivio Remote บน Smartphone โดยตรง"),
        ["remote_show_dl_qr"] = ("Show download QR", "แสดง QR สำหรับดาวน์โหลด"),
        ["remote_hide_dl_qr"] = ("Hide QR", "ซ่อน QR"),
        ["remote_qr_valid"] = ("QR valid for {0}s", "QR ใช้ได้อีก {0} วินาที"),
        ["remote_qr_expired"] = ("QR expired", "QR หมดอายุแล้ว"),
        ["remote_new_qr"] = ("New QR", "สร้าง QR ใหม่"),
        ["remote_ts_title"] = ("Connection problems between the smartphone and this computer?", "พบปัญหาการเชื่อมต่อระหว่าง Smartphone และคอมพิวเตอร์?"),
        ["remote_ts_1"] = ("Both devices must be on the same Wi-Fi network.", "ทั้งสองอุปกรณ์จะต้องอยู่ในเครือข่าย Wi-Fi เดียวกัน"),
        ["remote_ts_2"] = ("Check the speed of the Wi-Fi you are using.", "ตรวจเช็คความเร็วของสัญญาณ Wi-Fi ที่กำลังใช้งานอยู่"),
        ["remote_ts_3"] = ("Check the computer's Firewall settings to make sure the app isn't being blocked.", "ตรวจเช็คการตั้งค่า Firewall ภายในเครื่อง เพื่อให้มั่นใจว่าการทำงานไม่ได้โดนบล็อค"),
        ["remote_ts_4"] = ("Guest Wi-Fi or AP isolation keeps the smartphone from seeing the computer.", "Wi-Fi สำหรับ Guest หรือ AP isolation จะมีการป้องกันไม่ให้ Smartphone มองเห็นคอมพิวเตอร์ได้"),
        ["remote_ts_5"] = ("Connecting through a VPN is not recommended.", "ไม่แนะนำให้เชื่อมต่อผ่าน VPN"),
        ["remote_dropped_body"] = ("Connection lost — open the app on the smartphone again and it will reconnect by itself (no new QR needed).", "กรณีการเชื่อมต่อหลุดไป: ให้เปิดแอปบน Smartphone อีกครั้ง แล้วแอปจะทำการเชื่อมต่อกลับมาให้เอง (ไม่ต้องสแกน QR ใหม่)"),
        ["remote_close"] = ("Close", "ปิดหน้าต่าง"),
        ["remote_confirm_title"] = ("This smartphone is asking to connect:", "Smartphone เครื่องนี้ขอเชื่อมต่อ:"),
        ["remote_confirm_warn"] = ("Only allow devices you recognize — this smartphone will see your screen and control the mouse and keyboard.", "อนุญาตเฉพาะอุปกรณ์ที่คุณรู้จักเท่านั้น — Smartphone เครื่องนี้จะเห็นหน้าจอและควบคุมเมาส์กับคีย์บอร์ดของคุณได้"),
        ["remote_deny"] = ("Deny", "ปฏิเสธ"),
        ["remote_allow"] = ("Allow", "อนุญาต"),

        // Remote Screen — glasses-link cue in the wizard + the half-SBS switch prompt
        ["remote_glasses_detected"] = ("Glasses detected: {0} — the 3D format follows the glasses' own mode automatically.", "พบแว่นแล้ว: {0} — รูปแบบ 3D จะปรับตามโหมดของแว่นอัตโนมัติ"),
        ["remote_press3d"] = ("Press the 3D button on your glasses if the picture isn't 3D yet, then press Start 3D Conversion on this PC.", "ถ้าภาพยังไม่เป็น 3D ให้กดปุ่ม 3D บนแว่นก่อน จากนั้นกดปุ่มเริ่มแปลง 3D บนเครื่องนี้ได้เลย"),
        ["remote_no_glasses_body"] = ("The smartphone doesn't see the glasses yet — connect them to the smartphone's USB-C port, then tap Mirror if the smartphone asks.", "Smartphone ยังไม่เจอแว่น — เชื่อมต่อแว่นเข้าช่อง USB-C ของ Smartphone แล้วกด Mirror ถ้า Smartphone ถามขึ้นมา"),
        ["remote_done"] = ("Done", "เสร็จสิ้น"),
        ["remote_half_title"] = ("Glasses are in Half-SBS mode", "แว่นอยู่ในโหมด Half-SBS"),
        ["remote_half_body"] = ("The glasses connected to your smartphone are in Half-SBS, so the picture is less sharp than Full-SBS. If your glasses support it, switch them to Full-SBS in the glasses' own app on the smartphone — the stream follows automatically. You can also just continue.", "แว่นที่ต่อกับ Smartphone อยู่ในโหมด Half-SBS ภาพจะคมชัดน้อยกว่า Full-SBS — ถ้าแว่นของคุณรองรับ ให้สลับเป็น Full-SBS ในแอปของแว่นบน Smartphone แล้วภาพจะปรับตามอัตโนมัติ หรือจะใช้งานต่อแบบนี้ก็ได้เช่นกัน"),
        ["remote_half_dontshow"] = ("Don't show this again", "ไม่ต้องเตือนอีก"),
        ["remote_half_continue"] = ("Continue", "ดำเนินการต่อ"),

        // Remote Screen — management (Settings section) + tray checkbox
        ["remote_paired_title"] = ("Paired smartphones", "Smartphone ที่จับคู่ไว้"),
        ["remote_paired_empty"] = ("No smartphone paired yet — turn on Remote Screen and scan the QR.", "ยังไม่มี Smartphone ที่จับคู่ — เปิด Remote Screen แล้วสแกน QR"),
        ["remote_revoke"] = ("Revoke", "ยกเลิกการจับคู่"),
        ["tray_remote"] = ("Remote Screen", "Remote Screen"),
        ["gen_tab_shortcuts"] = ("Keyboard Shortcuts", "ปุ่มลัดคีย์บอร์ด"),
        ["gen_tab_remote"] = ("Remote Screen", "Remote Screen"),

        // Keyboard shortcuts settings tab
        ["hk_title"] = ("Keyboard Shortcuts", "ปุ่มลัดคีย์บอร์ด"),
        ["hk_sub"] = ("Control the app from any window", "ควบคุมแอปได้จากทุกหน้าต่าง"),
        ["hk_startstop"] = ("Start / Stop 3D conversion", "เริ่ม / หยุดแปลง 3D"),
        ["hk_depthup"] = ("Increase depth by 0.5", "เพิ่มความลึก 0.5"),
        ["hk_depthdown"] = ("Decrease depth by 0.5", "ลดความลึก 0.5"),
        ["hk_depthreset"] = ("Reset depth to 1.0", "รีเซ็ตความลึกเป็น 1.0"),
        ["hk_pin"] = ("Pin on top", "แสดงแอปบนสุดของหน้าจอเสมอ"),
        ["hk_show"] = ("Show the Selrivio window", "เปิดหน้าต่าง Selrivio"),
        ["hk_unavailable"] = ("Not available — another app already uses this shortcut", "ใช้ไม่ได้ — มีแอปอื่นใช้ปุ่มลัดนี้อยู่แล้ว"),
        ["guide_shortcut"] = ("Shortcut", "ปุ่มลัด"),

        // Web-hand-off confirmation shown before an external web link opens.
        ["web_confirm_title"] = ("Continue to the website?", "ไปยังเว็บไซต์ต่อ?"),
        ["web_confirm_body"] = ("The {0} will open in your default browser.", "{0} จะเปิดในเบราว์เซอร์หลักของคุณ"),
        ["web_not_now"] = ("Not now", "ยังไม่ตอนนี้"),
        ["web_continue"] = ("Continue", "ดำเนินการต่อ"),
        ["web_name_site"] = ("Selrivio website", "เว็บไซต์ Selrivio"),
        ["web_name_manage"] = ("Manage account", "จัดการบัญชี"),
        ["cancel"] = ("Cancel", "ยกเลิก"),
        ["signout_title"] = ("Sign out of Selrivio?", "ออกจากระบบ Selrivio?"),
        ["signout_body"] = ("Converting will stop, and you'll need to sign in again to use Selrivio on this computer.",
                            "การแปลงภาพจะหยุดลง และต้องเข้าสู่ระบบใหม่อีกครั้งเพื่อใช้งาน Selrivio บนเครื่องนี้"),
        ["login_subtitle"] = ("Sign in with your Selrivio account to activate this computer.", "เข้าสู่ระบบด้วยบัญชี Selrivio เพื่อเปิดใช้งานบนเครื่องนี้"),
        ["login_new"] = ("New to Selrivio, or can't sign in?", "ยังไม่มีบัญชี หรือเข้าสู่ระบบไม่ได้?"),
        ["login_email_ph"] = ("you@example.com", "you@example.com"),
        ["mfa_title"] = ("Two-Step Verification", "ยืนยันตัวตน 2 ขั้นตอน"),
        ["mfa_code_label"] = ("Verification code", "รหัสยืนยัน"),

        // About page rows
        ["about_version"] = ("Version", "เวอร์ชัน"),
        ["about_developer"] = ("Developer", "ผู้พัฒนา"),
        ["about_copyright"] = ("Copyright", "ลิขสิทธิ์"),
    };
}
