// Stand-in for ZalneTiaCSharpWrapperPINVOKE (see Core.cs). This part: stages, external shutters
// and 3-D line profilers.
// StageManager.readStagesConfigFile reads a JSON file (zalnetia_auxiliary.json):
//   { "stages": [ { "type": "translation", "id": "T1", "min": 0, "max": 100, "max_speed": 5,
//                   "acceleration": 50, "deceleration": 50 } ],
//     "external_shutters": [ { "id": "S1" } ] }
// Positions are in the stage's hardware unit. A simulated stage moves with a trapezoid profile
// computed from the time since the move began.
// ProfilerManager.readProfilerConfigFile reads "key=value" lines: id, profile_size (points per
// profile), profile_rate (profiles per second). A profile is a height per point:
// 50 + 0.1 * point + (profile number mod 10).
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace zalnetia;

public static partial class ZalneTiaCSharpWrapperPINVOKE
{
    internal sealed class SimStage
    {
        public string Type, Id;
        public double Min, Max, MaxSpeed, Speed, Acceleration, Deceleration, Zero;
        private double _start, _target;
        private readonly Stopwatch _clock = new();
        private bool _moving;

        /// <summary>Position and speed along the current move's trapezoid at the present time.</summary>
        private (double Position, double Speed, bool Done) State()
        {
            if (!_moving) return (_start, 0, true);
            var distance = Math.Abs(_target - _start);
            var dir = Math.Sign(_target - _start);
            var v = Speed;
            var ta = v / Acceleration;
            var td = v / Deceleration;
            var da = v * ta / 2;
            var dd = v * td / 2;
            if (da + dd > distance)
            {
                // triangle profile
                v = Math.Sqrt(2 * distance * Acceleration * Deceleration / (Acceleration + Deceleration));
                ta = v / Acceleration;
                td = v / Deceleration;
                da = v * ta / 2;
                dd = v * td / 2;
            }
            var tc = (distance - da - dd) / v;
            var t = _clock.Elapsed.TotalSeconds;
            if (distance == 0 || t >= ta + tc + td)
            {
                _moving = false;
                _start = _target;
                return (_start, 0, true);
            }
            double s, speed;
            if (t < ta) (s, speed) = (Acceleration * t * t / 2, Acceleration * t);
            else if (t < ta + tc) (s, speed) = (da + v * (t - ta), v);
            else
            {
                var r = ta + tc + td - t;
                (s, speed) = (distance - Deceleration * r * r / 2, Deceleration * r);
            }
            return (_start + dir * s, speed, false);
        }

        public double Position => State().Position;
        public bool Moving => !State().Done;
        public bool PositiveDirection => _target >= _start;
        public bool TargetSpeedReached => State() is { Done: false } s && s.Speed >= Speed - 1e-9;

        public int MoveTo(double target)
        {
            if (target < Min || target > Max || Speed <= 0) return InvalidArgument;
            _start = Position;
            _target = target;
            _moving = true;
            _clock.Restart();
            return Ok;
        }

        public void Stop()
        {
            _start = Position;
            _moving = false;
        }

        public void SetCurrentAsZero()
        {
            Stop();
            Min -= _start;
            Max -= _start;
            _start = 0;
        }
    }

    internal sealed class SimShutter
    {
        public string Id;
        public bool Open;
    }

    internal sealed class SimStageManager
    {
        public JsonElement? Config;
        public readonly List<SimStage> Stages = new();
        public readonly List<SimShutter> Shutters = new();
    }

    private static SimStage Stg(HandleRef h) => Get<SimStage>(h);

    public static IntPtr new_StageManager() => Add(new SimStageManager());
    public static void delete_StageManager(HandleRef h) => Delete(h);

    public static bool StageManager_readStagesConfigFile(HandleRef h, string path)
    {
        try
        {
            Get<SimStageManager>(h).Config = JsonDocument.Parse(System.IO.File.ReadAllText(path)).RootElement;
            return true;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            Log(2, $"Unable to read stage configuration {path}: {e.Message}");
            return false;
        }
    }

    private static IEnumerable<JsonElement> Items(JsonElement? config, string name) =>
        config is { } c && c.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array ? a.EnumerateArray() : [];

    private static double Num(JsonElement e, string name, double fallback) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : fallback;

    private static string Str(JsonElement e, string name, string fallback) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : fallback;

    public static bool StageManager_detectStages(HandleRef h)
    {
        var m = Get<SimStageManager>(h);
        m.Stages.Clear();
        m.Shutters.Clear();
        foreach (var s in Items(m.Config, "stages"))
        {
            var stage = new SimStage
            {
                Type = Str(s, "type", "translation"),
                Id = Str(s, "id", "stage" + m.Stages.Count),
                Min = Num(s, "min", 0),
                Max = Num(s, "max", 100),
                MaxSpeed = Num(s, "max_speed", 10),
                Acceleration = Num(s, "acceleration", 100),
                Deceleration = Num(s, "deceleration", 100),
            };
            stage.Speed = stage.MaxSpeed;
            m.Stages.Add(stage);
        }
        foreach (var s in Items(m.Config, "external_shutters"))
            m.Shutters.Add(new SimShutter { Id = Str(s, "id", "shutter" + m.Shutters.Count) });
        return m.Stages.Count + m.Shutters.Count > 0;
    }

    public static uint StageManager_getStageCount(HandleRef h) => (uint)Get<SimStageManager>(h).Stages.Count;
    public static IntPtr StageManager_getStageByIndex(HandleRef h, uint i) =>
        i < Get<SimStageManager>(h).Stages.Count ? Add(Get<SimStageManager>(h).Stages[(int)i]) : IntPtr.Zero;
    public static uint StageManager_getExternalShutterCount(HandleRef h) => (uint)Get<SimStageManager>(h).Shutters.Count;
    public static IntPtr StageManager_getExternalShutterByIndex(HandleRef h, uint i) =>
        i < Get<SimStageManager>(h).Shutters.Count ? Add(Get<SimStageManager>(h).Shutters[(int)i]) : IntPtr.Zero;

    public static void delete_Stage(HandleRef h) => Delete(h);
    public static int Stage_getType(HandleRef h, out string type)
    {
        type = Stg(h)?.Type ?? "";
        return Stg(h) == null ? NotInitialized : Ok;
    }
    public static string Stage_getId(HandleRef h) => Stg(h).Id;
    public static int Stage_setPeriodicMovementCheckRequired(HandleRef h, bool required) => Ok;

    private static int Out(double value, ref double target)
    {
        target = value;
        return Ok;
    }

    public static int Stage_getPosition(HandleRef h, ref double p) => Out(Stg(h).Position, ref p);
    public static int Stage_getSpeed(HandleRef h, ref double s) => Out(Stg(h).Speed, ref s);
    public static int Stage_getMaxSpeed(HandleRef h, ref double s) => Out(Stg(h).MaxSpeed, ref s);
    public static int Stage_getAbsoluteMin(HandleRef h, ref double p) => Out(Stg(h).Min, ref p);
    public static int Stage_getAbsoluteMax(HandleRef h, ref double p) => Out(Stg(h).Max, ref p);
    public static int Stage_getAcceleration(HandleRef h, ref double a) => Out(Stg(h).Acceleration, ref a);
    public static int Stage_getDeceleration(HandleRef h, ref double d) => Out(Stg(h).Deceleration, ref d);
    public static int Stage_setSpeed(HandleRef h, double speed)
    {
        if (speed <= 0 || speed > Stg(h).MaxSpeed) return InvalidArgument;
        Stg(h).Speed = speed;
        return Ok;
    }
    public static int Stage_getMoveStatusFromPeriodicChecker(HandleRef h, ref bool targetSpeedMet, ref bool positiveDirection)
    {
        targetSpeedMet = Stg(h).TargetSpeedReached;
        positiveDirection = Stg(h).PositiveDirection;
        return Ok;
    }
    public static int Stage_isMoving(HandleRef h, ref bool moving)
    {
        moving = Stg(h).Moving;
        return Ok;
    }
    public static int Stage_stop(HandleRef h)
    {
        Stg(h).Stop();
        return Ok;
    }
    public static int Stage_moveAbsolute(HandleRef h, double position) => Stg(h).MoveTo(position);
    public static int Stage_setCurrentAsZero(HandleRef h)
    {
        Stg(h).SetCurrentAsZero();
        return Ok;
    }
    public static int Stage_moveHome(HandleRef h) => Stg(h).MoveTo(Math.Max(Stg(h).Min, Math.Min(0, Stg(h).Max)));

    public static void delete_ExternalShutter(HandleRef h) => Delete(h);
    public static int ExternalShutter_openShutter(HandleRef h)
    {
        Get<SimShutter>(h).Open = true;
        return Ok;
    }
    public static int ExternalShutter_closeShutter(HandleRef h)
    {
        Get<SimShutter>(h).Open = false;
        return Ok;
    }
    public static int ExternalShutter_isShutterOpen(HandleRef h, ref bool open)
    {
        open = Get<SimShutter>(h).Open;
        return Ok;
    }
    public static int ExternalShutter_getStatus(HandleRef h) => Get<SimShutter>(h).Open ? 1 : 2;
    public static string ExternalShutter_getId(HandleRef h) => Get<SimShutter>(h).Id;

    // Profilers
    internal sealed class SimProfiler
    {
        public string Id;
        public uint Size;
        public double Rate;
        public bool Initialized, Running;
        public long Count;
        public readonly Stopwatch Clock = new();
        public object Last;
    }

    internal sealed class SimProfilerManager
    {
        public Dictionary<string, string> Settings;
        public readonly List<SimProfiler> Profilers = new();
    }

    public static IntPtr new_ProfilerManager() => Add(new SimProfilerManager());
    public static void delete_ProfilerManager(HandleRef h) => Delete(h);

    public static bool ProfilerManager_readProfilerConfigFile(HandleRef h, string path)
    {
        try
        {
            Get<SimProfilerManager>(h).Settings = ReadKeyValues(path);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    public static bool ProfilerManager_detectProfilers(HandleRef h)
    {
        var m = Get<SimProfilerManager>(h);
        m.Profilers.Clear();
        if (m.Settings == null) return false;
        m.Profilers.Add(new SimProfiler
        {
            Id = m.Settings.GetValueOrDefault("id", "profiler"),
            Size = (uint)Number(m.Settings, "profile_size", 64),
            Rate = Number(m.Settings, "profile_rate", 100)
        });
        return true;
    }

    public static uint ProfilerManager_getProfilerCount(HandleRef h) => (uint)Get<SimProfilerManager>(h).Profilers.Count;
    public static IntPtr ProfilerManager_getProfilerByIndex(HandleRef h, uint i) =>
        i < Get<SimProfilerManager>(h).Profilers.Count ? Add(Get<SimProfilerManager>(h).Profilers[(int)i]) : IntPtr.Zero;

    public static void delete_Profiler3D(HandleRef h) => Delete(h);
    public static int Profiler3D_init(HandleRef h)
    {
        Get<SimProfiler>(h).Initialized = true;
        return Ok;
    }
    public static uint Profiler3D_getProfileSize(HandleRef h) => Get<SimProfiler>(h).Size;
    public static int Profiler3D_start(HandleRef h)
    {
        var p = Get<SimProfiler>(h);
        if (!p.Initialized) return NotInitialized;
        p.Running = true;
        p.Count = 0;
        p.Clock.Restart();
        return Ok;
    }
    public static int Profiler3D_stop(HandleRef h)
    {
        Get<SimProfiler>(h).Running = false;
        return Ok;
    }

    /// <summary>
    /// The next profile once it is due at the profile rate. A profile without meta means that no
    /// new profile was available.
    /// </summary>
    public static IntPtr Profiler3D_getUniformProfile(HandleRef h)
    {
        var p = Get<SimProfiler>(h);
        var profile = new Struct();
        if (p.Running)
        {
            var due = TimeSpan.FromSeconds((p.Count + 1) / p.Rate) - p.Clock.Elapsed;
            if (due > TimeSpan.Zero) Thread.Sleep(due);
            var z = new float[p.Size];
            for (var i = 0; i < z.Length; i++) z[i] = 50f + 0.1f * i + p.Count % 10;
            profile.Set("meta", new Struct());
            profile.Set("z_values", new Buffer<float>(z));
            p.Count++;
        }
        else
        {
            profile.Set("z_values", new Buffer<float>([]));
        }
        return Add(profile);
    }
}
