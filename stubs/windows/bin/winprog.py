#!/usr/bin/env python3
"""Stand-in for the Windows programs that MimeRa starts (cmd.exe, powershell.exe, wmic.exe,
w32tm.exe, powercfg.exe, systeminfo.exe, ...): every other file in this folder is a small wrapper
of this one, and the wrapper's name says which program is meant ("w32tm.exe " and "Dism.exe "
end in a space because the code starts them so, and .NET on Linux looks the name up as given).
The folder goes on PATH; the sample registry's PowerShell ApplicationBase is %WINDOWS_STUBS_BIN%.
It answers from the host description named by WINDOWS_HOST:

- programs.json: [ { "program": "w32tm", "args": "/query /status*", "stdin": "...",
  "stdout": "text" or ["line", ...], "stderr": ..., "exitCode": 0,
  "files": [ { "path": "$1", "text" or "lines": ..., "encoding": "utf-8|utf-16" } ] } ]
  program: name without folder, case-insensitive, ".exe" optional. args: the arguments split
  as Windows splits them and joined by one space, compared case-insensitively; "*" matches any
  text, and "$1", "$2", ... in a file path or the output stand for what the first, second, ...
  "*" matched (quotes dropped). stdin: for a program that reads commands (diskpart), a pattern
  for the lines it reads, up to "exit". The first entry that matches answers.
  "powershell" entries hold a PowerShell command line (or statement) in "args". A PowerShell
  command (Get-NetAdapter) may be described by "objects": [ {property: value}, ... ] and
  "view": [default table columns]; Where-Object, Select-Object, Sort-Object, Group-Object,
  Format-Table and Format-List then work on them, script blocks and calculated properties
  evaluated on each object (ps_block).
- wmi.json (the same data as the in-process WMI stand-in): wmic.exe and PowerShell's
  Get-WmiObject / Get-CimInstance evaluate their class, namespace, filter and property list on it.
- registry.json: Get-ExecutionPolicy reads the policy values from it.
- services.json: Get-Service and sc query list its services.

No answer lives here: a command the description does not hold fails as on Windows.
"""
import json, os, re, shutil, sys

HOST = os.environ.get("WINDOWS_HOST", "")
_cache = {}


def load(name):
    """JSON file of the host description, or None."""
    if name not in _cache:
        path = os.path.join(HOST, name)
        _cache[name] = None
        if HOST and os.path.isfile(path):
            with open(path, encoding="utf-8-sig") as f:
                _cache[name] = json.load(f)
    return _cache[name]


def norm_name(name):
    name = name.strip().strip('"').replace("/", "\\").split("\\")[-1].strip().lower()
    for ext in (".exe", ".com"):
        if name.endswith(ext):
            name = name[:-len(ext)]
    return name


def text_of(value):
    if value is None:
        return ""
    if isinstance(value, list):
        return "".join(str(v) + "\r\n" for v in value)
    return str(value)


def exit_code(code):
    """Windows exit codes are 32-bit; a Linux process keeps 8 bits (a non-zero code stays non-zero)."""
    code = int(code or 0)
    return code & 0xFF or (1 if code else 0)


# ---------------------------------------------------------------- Windows command-line splitting

def split_args(line):
    """Splits a command line the way the Windows C runtime does (quotes removed)."""
    args, cur, inq, have, i = [], [], False, False, 0
    while i < len(line):
        c = line[i]
        if c == "\\":
            n = 0
            while i < len(line) and line[i] == "\\":
                n += 1
                i += 1
            if i < len(line) and line[i] == '"':
                cur.append("\\" * (n // 2))
                if n % 2:
                    cur.append('"')
                    i += 1
            else:
                cur.append("\\" * n)
            have = True
            continue
        if c == '"':
            if inq and i + 1 < len(line) and line[i + 1] == '"':
                cur.append('"')
                i += 2
                continue
            inq = not inq
            have = True
        elif c in " \t" and not inq:
            if have:
                args.append("".join(cur))
                cur, have = [], False
        else:
            cur.append(c)
            have = True
        i += 1
    if have:
        args.append("".join(cur))
    return args


def wildcard(pattern, text):
    """Match of a description pattern ("*" = any text) against text, or None."""
    pattern = " ".join(pattern.split())
    text = " ".join(text.split())
    rx = "".join("(.*?)" if c == "*" else re.escape(c) for c in pattern)
    return re.fullmatch(rx, text, re.I | re.S)


# ---------------------------------------------------------------- programs.json

def find_entry(program, args, stdin=None):
    """(entry, match, known): the first programs.json entry for program and args and the match
    of its args pattern, or (None, None, whether any entry names the program)."""
    name, known = norm_name(program), False
    for e in load("programs.json") or []:
        if norm_name(e.get("program", "")) != name:
            continue
        known = True
        m = wildcard(e.get("args", ""), args)
        if m is None:
            continue
        if "stdin" in e and wildcard(e["stdin"], stdin() if stdin else "") is None:
            continue
        return e, m, True
    return None, None, known


def fill(text, m):
    """text with $1, $2, ... replaced by what the args pattern's "*" matched."""
    return re.sub(r"\$(\d+)", lambda g: m.group(int(g.group(1))).strip().strip('"\''), text)


def write_files(entry, m, cwd=None):
    for f in entry.get("files", []):
        path = fill(f["path"], m)
        if cwd and not os.path.isabs(path):
            path = os.path.join(cwd, path)
        data = f["text"] if "text" in f else text_of(f.get("lines"))
        if f.get("encoding", "utf-8").lower() in ("utf-16", "unicode", "utf-16le"):
            raw = b"\xff\xfe" + data.encode("utf-16-le")
        else:
            raw = data.encode("utf-8")
        try:
            with open(path, "wb") as fh:
                fh.write(raw)
        except OSError:
            return False
    return True


class Io:
    """Where a program writes: stdout and stderr text."""

    def __init__(self, out=None, err=None):
        self.out = out if out is not None else []
        self.err = err if err is not None else []

    def write(self, s):
        self.out.append(s)

    def error(self, s):
        self.err.append(s)


def run_described(program, args, io, stdin=None):
    """Runs a program from programs.json (stdin: a function that reads standard input, called only
    for an entry with "stdin"). Returns its exit code, or None when the program is not described."""
    e, m, known = find_entry(program, " ".join(args), stdin)
    if e is None:
        if not known:
            return None
        io.error("%s: the host description (programs.json) holds no answer for the arguments: %s\r\n"
                 % (norm_name(program), " ".join(args)))
        return 1
    if not write_files(e, m):
        io.error("The system cannot find the path specified.\r\n")
        return 3
    io.write(fill(text_of(e.get("stdout")), m))
    io.error(fill(text_of(e.get("stderr")), m))
    return int(e.get("exitCode", 0))


def run_program(program, args, io, stdin_lines=None):
    """Runs any program by name: the shells and wmic here, every other from programs.json."""
    name = norm_name(program)
    if name == "cmd":
        return Cmd(io, stdin_lines).main(args)
    if name == "powershell":
        return PowerShell(io, stdin_lines).main(args)
    if name == "wmic":
        return wmic(args, io)
    if name == "sc" and args[:1] and args[0].lower() == "query" and load("services.json") is not None:
        return sc_query(args[1:], io)
    return run_described(program, args, io, stdin_lines.rest if stdin_lines else None)


# ---------------------------------------------------------------- WMI data

def wmi_namespace(ns):
    """Classes of a namespace ("\\\\.\\root\\wmi", "root/wmi" and "ROOT\\WMI" are one), {} for
    one that only has namespaces below it, None for one wmi.json does not hold."""
    ns = (ns or "").replace("/", "\\")
    if ns.startswith("\\\\.\\"):  # this computer; wmic's "\\root\wmi" is root\wmi
        ns = ns[4:]
    ns = ns.split(":")[0].strip("\\").lower() or "root\\cimv2"
    wmi = load("wmi.json") or {}
    for key, classes in wmi.items():
        if key.replace("/", "\\").strip("\\").lower() == ns:
            return classes
    if any(k.replace("/", "\\").lower().startswith(ns + "\\") for k in wmi):
        return {}
    return None


def wmi_instances(ns, cls):
    """Instances of class cls in namespace ns, each holding every property any instance of the
    class has (as WMI returns the class's properties); raises KeyError('namespace'|'class')."""
    classes = wmi_namespace(ns)
    if classes is None:
        raise KeyError("namespace")
    names = {k.split("::")[0].lower() for k in classes}
    if cls.lower() not in names:
        raise KeyError("class")
    rows = next((v for k, v in classes.items() if k.lower() == cls.lower()), None) or []
    keys = []
    for r in rows:
        keys += [k for k in r if k not in keys]
    return [{k: unwrap(r.get(k)) for k in keys} for r in rows]


def unwrap(value):
    """A wmi.json value: plain, or {"type": "uint16", "value": 0} that names its CIM type."""
    return value["value"] if isinstance(value, dict) and "value" in value else value


def prop(obj, name):
    for k, v in obj.items():
        if k.lower() == name.lower():
            return v
    return None


def prop_name(obj, name):
    for k in obj:
        if k.lower() == name.lower():
            return k
    return name


def like(value, pattern, wql):
    if wql:
        rx = "".join(".*" if c == "%" else "." if c == "_" else re.escape(c) for c in pattern)
    else:
        rx = "".join(".*" if c == "*" else "." if c == "?" else re.escape(c) for c in pattern)
    return re.fullmatch(rx, "" if value is None else str(value), re.I | re.S) is not None


def compare(a, op, b, wql=False):
    if op in ("like", "-like"):
        return like(a, str(b), wql)
    if op == "-notlike":
        return not like(a, str(b), False)
    if op == "-match":
        return re.search(str(b), "" if a is None else str(a), re.I) is not None
    if op == "-notmatch":
        return re.search(str(b), "" if a is None else str(a), re.I) is None
    if a is None or b is None:
        same = a is None and b is None
        return same if op in ("=", "-eq") else (not same) if op in ("<>", "!=", "-ne") else False
    if isinstance(a, bool) or isinstance(b, bool):
        a, b = str(a).lower() in ("true", "1"), str(b).lower() in ("true", "1")
    elif isinstance(a, (int, float)) or isinstance(b, (int, float)):
        try:
            a, b = float(a), float(b)
        except ValueError:
            a, b = str(a), str(b)
    if isinstance(a, str) or isinstance(b, str):
        a, b = str(a).lower(), str(b).lower()
    return {"=": a == b, "-eq": a == b, "<>": a != b, "!=": a != b, "-ne": a != b,
            "<": a < b, "-lt": a < b, ">": a > b, "-gt": a > b,
            "<=": a <= b, "-le": a <= b, ">=": a >= b, "-ge": a >= b}[op]


# WQL WHERE: Prop op literal, IS [NOT] NULL, LIKE, AND, OR, NOT, parentheses.
_WQL_TOKEN = re.compile(r"\s*(?:('(?:[^']|'')*'|\"[^\"]*\")|(<>|!=|<=|>=|=|<|>|\(|\))|([^\s=<>!()]+))")


def wql_tokens(text):
    toks, pos = [], 0
    while pos < len(text):
        m = _WQL_TOKEN.match(text, pos)
        if not m or m.end() == pos:
            break
        pos = m.end()
        if m.group(1):
            toks.append(("str", m.group(1)[1:-1].replace("''", "'")))
        elif m.group(2):
            toks.append(("op", m.group(2)))
        elif m.group(3):
            toks.append(("word", m.group(3)))
    return toks


def wql_literal(tok):
    kind, v = tok
    if kind == "str":
        return v
    if v.lower() in ("true", "false"):
        return v.lower() == "true"
    if v.lower() == "null":
        return None
    try:
        return int(v)
    except ValueError:
        try:
            return float(v)
        except ValueError:
            return v


def wql_where(text):
    """Predicate of a WQL WHERE clause."""
    toks = wql_tokens(text)
    pos = [0]

    def peek(k=0):
        return toks[pos[0] + k] if pos[0] + k < len(toks) else (None, None)

    def take():
        pos[0] += 1
        return toks[pos[0] - 1]

    def is_word(tok, w):
        return tok[0] == "word" and tok[1].lower() == w

    def p_or():
        left = p_and()
        while is_word(peek(), "or"):
            take()
            right = p_and()
            left = (lambda l, r: lambda o: l(o) or r(o))(left, right)
        return left

    def p_and():
        left = p_not()
        while is_word(peek(), "and"):
            take()
            right = p_not()
            left = (lambda l, r: lambda o: l(o) and r(o))(left, right)
        return left

    def p_not():
        if is_word(peek(), "not"):
            take()
            inner = p_not()
            return lambda o: not inner(o)
        if peek() == ("op", "("):
            take()
            inner = p_or()
            take()
            return inner
        name = take()[1]
        if is_word(peek(), "is"):
            take()
            neg = is_word(peek(), "not")
            if neg:
                take()
            take()
            return lambda o: (prop(o, name) is None) != neg
        op = take()
        opname = "like" if is_word(op, "like") else op[1]
        value = wql_literal(take())
        return lambda o: compare(prop(o, name), opname, value, True)

    return p_or() if toks else (lambda o: True)


def dmtf_to_datetime(value):
    """A CIM datetime string as Get-CimInstance shows it (en-US), or the value unchanged."""
    m = re.fullmatch(r"(\d{4})(\d\d)(\d\d)(\d\d)(\d\d)(\d\d)\.[\d*]{6}[+-]\d{3}", value) if isinstance(value, str) else None
    if not m:
        return value
    y, mo, d, h, mi, s = (int(g) for g in m.groups())
    return "%d/%d/%d %d:%02d:%02d %s" % (mo, d, y, (h % 12) or 12, mi, s, "AM" if h < 12 else "PM")


# ---------------------------------------------------------------- wmic.exe

WMIC_ALIASES = {
    "qfe": "Win32_QuickFixEngineering", "os": "Win32_OperatingSystem", "cpu": "Win32_Processor",
    "bios": "Win32_BIOS", "baseboard": "Win32_BaseBoard", "computersystem": "Win32_ComputerSystem",
    "csproduct": "Win32_ComputerSystemProduct", "diskdrive": "Win32_DiskDrive",
    "logicaldisk": "Win32_LogicalDisk", "partition": "Win32_DiskPartition", "nic": "Win32_NetworkAdapter",
    "nicconfig": "Win32_NetworkAdapterConfiguration", "memorychip": "Win32_PhysicalMemory",
    "service": "Win32_Service", "process": "Win32_Process", "sounddev": "Win32_SoundDevice",
    "startup": "Win32_StartupCommand", "useraccount": "Win32_UserAccount", "product": "Win32_Product",
    "volume": "Win32_Volume", "desktopmonitor": "Win32_DesktopMonitor", "printer": "Win32_Printer",
}


def wmic_value(v):
    if v is None:
        return ""
    if isinstance(v, bool):
        return "TRUE" if v else "FALSE"
    if isinstance(v, list):
        return "{" + ",".join('"%s"' % x if isinstance(x, str) else wmic_value(x) for x in v) + "}"
    return str(v)


def wmic(args, io):
    """wmic [/NAMESPACE:ns] (PATH class | alias) [WHERE cond] [GET props|/ALL] [/FORMAT:fmt]"""
    ns, cls, where, props, fmt, i = "root\\cimv2", None, None, None, "TABLE", 0
    words = []
    for a in args:  # " / ALL" arrives as "/" "ALL"
        if words and words[-1] == "/" and a.upper() == "ALL":
            words[-1] = "/ALL"
        else:
            words.append(a)
    get = False
    while i < len(words):
        w, up = words[i], words[i].upper()
        if up.startswith("/NAMESPACE:"):
            ns = w.split(":", 1)[1]
        elif up.startswith("/FORMAT:"):
            fmt = w.split(":", 1)[1].upper()
        elif up == "/ALL" and get:
            props = None
        elif up == "PATH" and cls is None:
            i += 1
            cls = words[i]
        elif up == "WHERE":
            i += 1
            where = words[i]
        elif up == "GET":
            get, props = True, []
        elif get:
            props.extend(p for p in w.split(",") if p.strip())
        elif cls is None:
            alias = WMIC_ALIASES.get(w.lower())
            if alias is None:
                io.error("%s - Alias not found.\r\n" % w)
                return 44135
            cls = alias
        i += 1
    if cls is None:
        io.error("ERROR:\r\nDescription = Invalid query\r\n")
        return 44135
    try:
        rows = wmi_instances(ns, cls)
    except KeyError as e:
        io.error("Node - %s\r\nERROR:\r\nDescription = Invalid %s.\r\n" % (computer_name(), e.args[0]))
        return 0x80041010 if e.args[0] == "class" else 0x8004100E
    if where:
        rows = [r for r in rows if wql_where(where)(r)]
    if not rows:
        io.error("No Instance(s) Available.\r\n")
        return 0
    if props is None or not props:
        names = sorted({k for r in rows for k in r if not k.startswith("__")}, key=str.lower)
    else:
        names = sorted({prop_name(rows[0], p.strip()) for p in props}, key=str.lower)
    if fmt in ("LIST", "VALUE"):
        for r in rows:
            io.write("\r\n\r\n" + "".join("%s=%s\r\n" % (n, wmic_value(prop(r, n))) for n in names))
        io.write("\r\n\r\n")
    elif fmt == "CSV":
        node = computer_name()
        io.write("\r\nNode," + ",".join(names) + "\r\n")
        for r in rows:
            io.write(node + "," + ",".join(wmic_value(prop(r, n)) for n in names) + "\r\n")
    else:
        widths = [max([len(n)] + [len(wmic_value(prop(r, n))) for r in rows]) + 2 for n in names]
        io.write("".join(n.ljust(w) for n, w in zip(names, widths)) + "\r\n")
        for r in rows:
            io.write("".join(wmic_value(prop(r, n)).ljust(w) for n, w in zip(names, widths)) + "\r\n")
        io.write("\r\n")
    return 0


def computer_name():
    try:
        return str(prop(wmi_instances("root\\cimv2", "Win32_ComputerSystem")[0], "Name"))
    except (KeyError, IndexError):
        return ""


SC_STATES = {"stopped": 1, "startpending": 2, "stoppending": 3, "running": 4, "continuepending": 5,
             "pausepending": 6, "paused": 7}


def sc_query(args, io):
    """sc query [type= ...] [state= all|inactive] [name]: the services of services.json."""
    opts = dict(a.lower().split("=", 1) for a in args if "=" in a and not a.endswith("="))
    for i, a in enumerate(args):
        if a.endswith("=") and i + 1 < len(args):
            opts[a[:-1].lower()] = args[i + 1].lower()
    named = [a for i, a in enumerate(args) if "=" not in a and not (i and args[i - 1].endswith("="))]
    state = opts.get("state", "active")
    for svc in load("services.json") or []:
        code = SC_STATES.get(str(svc.get("Status", "")).lower(), 1)
        if named and svc.get("ServiceName", "").lower() != named[0].lower():
            continue
        if not named and ((state == "active" and code == 1) or (state == "inactive" and code != 1)):
            continue
        io.write("\r\nSERVICE_NAME: %s\r\nDISPLAY_NAME: %s\r\n        STATE              : %d  %s\r\n"
                 % (svc.get("ServiceName"), svc.get("DisplayName"), code,
                    [k for k, v in SC_STATES.items() if v == code][0].upper().replace("PENDING", "_PENDING")))
    if named and not any(svc.get("ServiceName", "").lower() == named[0].lower() for svc in load("services.json") or []):
        io.write("[SC] EnumQueryServicesStatus:OpenService FAILED 1060:\r\n\r\n"
                 "The specified service does not exist as an installed service.\r\n\r\n")
        return 1060
    return 0


# ---------------------------------------------------------------- cmd.exe

NOT_RECOGNIZED = ("'%s' is not recognized as an internal or external command,\r\n"
                  "operable program or batch file.\r\n")


def split_top(text, seps, quotes="'\""):
    """Splits text on separators that stand outside quotes and brackets; yields (part, sep)."""
    parts, cur, depth, quote, i = [], [], 0, None, 0
    while i < len(text):
        c = text[i]
        if quote:
            cur.append(c)
            if c == quote:
                quote = None
            i += 1
            continue
        if c in quotes:
            quote = c
        elif c in "({[":
            depth += 1
        elif c in ")}]" and depth:
            depth -= 1
        if depth == 0 and not quote:
            for s in seps:
                if text.startswith(s, i):
                    parts.append(("".join(cur), s))
                    cur = []
                    i += len(s)
                    break
            else:
                cur.append(c)
                i += 1
            continue
        cur.append(c)
        i += 1
    parts.append(("".join(cur), None))
    return parts


class Cmd:
    """cmd.exe: /c and /k command lines, commands read from standard input, batch files."""

    def __init__(self, io, stdin_lines=None):
        self.io, self.stdin = io, stdin_lines
        self.errorlevel, self.echo, self.done = 0, True, False

    def main(self, args):
        rest, stay = None, True
        m = re.search(r"(?:^|\s)/([ckr])(?:\s+|$)(.*)", " ".join(args), re.I | re.S)
        if m:
            rest, stay = m.group(2), m.group(1).lower() == "k"
        if rest is not None:
            self.line(rest)
        while stay and not self.done and self.stdin is not None:
            line = self.stdin.next()
            if line is None:
                break
            self.line(line)
        return self.errorlevel

    def line(self, text):
        text = text.strip()
        if text.startswith("@"):
            text = text[1:]
        if not text:
            return
        skip = False
        for part, sep in split_top(text, ["&&", "||", "&"], '"'):
            if not skip and part.strip():
                self.simple(part.strip())
            if self.done:
                return
            skip = (sep == "&&" and self.errorlevel != 0) or (sep == "||" and self.errorlevel == 0)

    def simple(self, text):
        # redirections: > file, >> file, 2> file, 2>&1
        target, append = None, False
        m = re.search(r'\s(2>&1|2>>?\s*\S+)', text)
        if m:
            text = text[:m.start()] + text[m.end():]
        m = re.search(r'(>>?)\s*("[^"]*"|\S+)\s*$', text)
        if m:
            target, append, text = m.group(2).strip('"'), m.group(1) == ">>", text[:m.start()]
        io = Io() if target else self.io
        code = self.command(text.strip(), io)
        if target and target.lower() != "nul":
            try:
                with open(target, "a" if append else "w", encoding="utf-8", newline="") as f:
                    f.write("".join(io.out))
            except OSError:
                self.io.error("The system cannot find the path specified.\r\n")
                code = 1
            self.io.error("".join(io.err))
        self.errorlevel = code

    def command(self, text, io):
        args = split_args(text)
        if not args:
            return self.errorlevel
        name, rest = args[0], args[1:]
        low = name.lower()
        if low.startswith("echo") and (len(low) == 4 or low[4] in ".:("):
            body = text[4:]
            if body.strip().lower() in ("off", "on"):
                self.echo = body.strip().lower() == "on"
            elif body[:1] in ".:(" or body.strip():
                io.write(body[1:] + "\r\n" if body[:1] in ".:(" else body.strip() + "\r\n")
            return 0
        if low in ("rem", "cls", "title", "cd", "chdir", "setlocal", "endlocal", "pushd", "popd", "set"):
            return 0
        if low == "exit":
            self.done = True
            nums = [a for a in rest if a.lower() != "/b"]
            return int(nums[0]) if nums and re.fullmatch(r"-?\d+", nums[0]) else self.errorlevel
        if low == "type":
            try:
                with open(rest[0], encoding="utf-8", errors="replace") as f:
                    io.write(f.read())
                return 0
            except OSError:
                io.error("The system cannot find the file specified.\r\n")
                return 1
        if low.endswith((".bat", ".cmd")) and os.path.isfile(name):
            with open(name, encoding="utf-8", errors="replace") as f:
                for l in f.read().splitlines():
                    self.line(l)
                    if self.done:
                        break
            self.done = False
            return self.errorlevel
        if norm_name(name) == "powershell" and not rest and self.stdin is not None:
            ps = PowerShell(io, self.stdin)
            return ps.main([])
        if low == "copy" and len(rest) >= 2:
            try:
                shutil.copyfile(rest[0], rest[1] if not os.path.isdir(rest[1]) else os.path.join(rest[1], os.path.basename(rest[0])))
                io.write("        1 file(s) copied.\r\n")
                return 0
            except OSError:
                io.error("The system cannot find the file specified.\r\n")
                return 1
        code = run_program(name, rest, io, self.stdin) if low != "dir" else None
        if low == "dir" and find_entry("dir", " ".join(rest))[0] is not None:
            code = run_described("dir", rest, io)
        if code is None:
            if low == "dir":  # a folder the description does not list does not exist
                io.error("File Not Found\r\n")
                return 1
            io.error(NOT_RECOGNIZED % name)
            return 9009
        return code


# ---------------------------------------------------------------- powershell.exe

def ps_not_found(name, line):
    col = max(line.find(name), 0)
    return ("%s : The term '%s' is not recognized as the name of a cmdlet, function, script file, or "
            "operable program. Check the spelling of the name, or if a path was included, verify that "
            "the path is correct and try again.\r\nAt line:1 char:%d\r\n+ %s\r\n+ %s%s\r\n"
            "    + CategoryInfo          : ObjectNotFound: (%s:String) [], CommandNotFoundException\r\n"
            "    + FullyQualifiedErrorId : CommandNotFoundException\r\n \r\n"
            % (name, name, col + 1, line, " " * col, "~" * len(name), name))


def ps_error(cmdlet, message, category, error_id, line):
    return ("%s : %s\r\nAt line:1 char:1\r\n+ %s\r\n+ %s\r\n    + CategoryInfo          : %s\r\n"
            "    + FullyQualifiedErrorId : %s\r\n \r\n"
            % (cmdlet, message, line, "~" * len(line.split("|")[0].rstrip()), category, error_id))


def ps_words(text):
    """Words of one pipeline element: quoted strings, {...}, (...), @(...) stay whole."""
    words, cur, depth, quote = [], [], 0, None
    for c in text:
        if quote:
            cur.append(c)
            if c == quote:
                quote = None
            continue
        if c in "'\"":
            quote = c
        elif c in "({[":
            depth += 1
        elif c in ")}]":
            depth -= 1
        if c.isspace() and depth == 0:
            if cur:
                words.append("".join(cur))
                cur = []
            continue
        cur.append(c)
    if cur:
        words.append("".join(cur))
    return words


def ps_unquote(w):
    if len(w) >= 2 and w[0] == w[-1] and w[0] in "'\"":
        return w[1:-1]
    return w


def ps_list(words):
    """Values of a list argument: A, B,C or @('A', 'B')."""
    text = " ".join(words).strip()
    if text.startswith("@(") and text.endswith(")"):
        text = text[2:-1]
    return [ps_unquote(p.strip()) for p, _ in split_top(text, [","]) if p.strip()]


def ps_params(words, switches=()):
    """(named {lowercase name: [words]}, positional words)."""
    named, pos, i = {}, [], 0
    while i < len(words):
        w = words[i]
        if w.startswith("-") and len(w) > 1 and not re.fullmatch(r"-[\d.]+", w):
            key = w[1:].rstrip(":").lower()
            if key in switches:
                named[key] = []
                i += 1
                continue
            vals = [words[i + 1]] if i + 1 < len(words) else []
            i += 2
            while vals and vals[-1].endswith(",") and i < len(words):
                vals.append(words[i])
                i += 1
            named[key] = vals
            continue
        pos.append(w)
        i += 1
    return named, pos


def param(named, *names):
    """Value words of the first parameter that a name prefix matches (PowerShell allows prefixes)."""
    for key, vals in named.items():
        for n in names:
            if n.startswith(key) or key == n:
                return vals
    return None


def ps_value(v, cim):
    if v is None:
        return ""
    if isinstance(v, bool):
        return "True" if v else "False"
    if isinstance(v, list):
        return "{" + ", ".join(ps_value(x, cim) for x in v) + "}"
    return str(dmtf_to_datetime(v) if cim else v)


class Objects(list):
    """Pipeline objects: the properties shown (names), whether a table view shows them (table),
    those Format-List shows (list_names), whether they came from CIM (dates shown as dates)."""
    cim = False
    names = None
    list_names = None
    table = False


def same_view(out, inp):
    for key in ("cim", "names", "list_names", "table"):
        setattr(out, key, getattr(inp, key, getattr(Objects, key)))
    return out


class PowerShell:
    """powershell.exe: -Command / -File arguments, or commands read from standard input."""

    def __init__(self, io, stdin_lines=None):
        self.io, self.stdin = io, stdin_lines
        self.ok, self.lastexit, self.done, self.policy = True, 0, False, None

    def main(self, args):
        i, command, file_mode = 0, None, False
        while i < len(args):
            a = args[i].lower()
            if a in ("-command", "-c"):
                command = " ".join(args[i + 1:])
                break
            if a in ("-file", "-f"):
                file_mode, command = True, " ".join(args[i + 1:])
                break
            if a in ("-executionpolicy", "-ep", "-inputformat", "-outputformat", "-windowstyle", "-version"):
                if a in ("-executionpolicy", "-ep") and i + 1 < len(args):
                    self.policy = args[i + 1]
                i += 2
                continue
            if a.startswith("-") and a[1:] in ("nologo", "noprofile", "noninteractive", "noexit", "sta", "mta", "nop"):
                i += 1
                continue
            command = " ".join(args[i:])
            break
        if command == "-":
            command = None
        if command is not None:
            self.statement_list(command, file_mode)
            return self.lastexit if file_mode or self.done else 0 if self.ok else 1
        while not self.done and self.stdin is not None:
            line = self.stdin.next()
            if line is None:
                break
            self.statement_list(line, False)
        return self.lastexit if self.done else 0

    def statement_list(self, text, file_mode):
        text = text.strip()
        if not text:
            return
        e, m, _ = find_entry("powershell", text)
        if e:
            self.described(e, m)
            return
        if file_mode:
            script = ps_unquote(ps_words(text)[0])
            if os.path.isfile(script):
                self.io.error("powershell: the host description (programs.json) holds no answer for: %s\r\n" % text)
                self.lastexit = 1
            else:
                self.io.error("The argument '%s' to the -File parameter does not exist. Provide the path to an "
                              "existing '.ps1' file as an argument to the -File parameter.\r\n" % script)
                self.lastexit = 0xFFFD0000
            self.ok = False
            return
        for stmt, _ in split_top(text.replace("\r", ""), [";", "\n"]):
            if stmt.strip() and not self.done:
                self.statement(stmt.strip())

    def described(self, e, m):
        if not write_files(e, m):
            self.io.error("The system cannot find the path specified.\r\n")
            self.ok, self.lastexit = False, 3
            return
        self.io.write(fill(text_of(e.get("stdout")), m))
        self.io.error(fill(text_of(e.get("stderr")), m))
        code = int(e.get("exitCode", 0))
        self.ok = code == 0
        self.lastexit = code

    def statement(self, line):
        self.line = line
        e, m, _ = find_entry("powershell", line)
        if e:
            self.described(e, m)
            return
        target, append = None, False
        parts = split_top(line, [">>", ">"])
        if len(parts) > 1:
            line, append = parts[0][0].strip(), parts[0][1] == ">>"
            target = ps_unquote(parts[1][0].strip())
            if line.endswith(" 2") or target.lower() == "$null" or target.startswith("&"):
                line, target = line[:-2] if line.endswith(" 2") else line, None
        elements = [p.strip() for p, _ in split_top(line, ["|"])]
        member = None
        m = re.fullmatch(r"\((.*)\)\.(\w+)", line, re.S)
        if m:
            elements = [p.strip() for p, _ in split_top(m.group(1), ["|"])]
            member = m.group(2)
        elif line.startswith("(") and line.endswith(")"):
            elements = [p.strip() for p, _ in split_top(line[1:-1], ["|"])]
        io = Io() if target else self.io
        try:
            out = self.pipeline(elements, line, io)
        except PsError as err:
            self.io.error(str(err))
            self.ok = False
            return
        if member is not None and isinstance(out, Objects):
            vals = Objects(prop(o, member) for o in out)
            vals.cim, vals.names = out.cim, None
            out = [ps_value(v, out.cim) for v in vals if v is not None]
        io.write(self.render(out))
        if target:
            try:
                self.write_file(target, "".join(io.out), append)
            except PsError as err:
                self.io.error(str(err))
                self.ok = False
        self.ok = self.ok and not isinstance(out, PsFailed)

    def write_file(self, path, text, append):
        """Windows PowerShell's > and >> write UTF-16 LE."""
        exists = append and os.path.isfile(path)
        try:
            with open(path, "ab" if exists else "wb") as f:
                f.write((b"" if exists else b"\xff\xfe") + text.encode("utf-16-le"))
        except OSError:
            raise PsError(ps_error("Out-File", "Could not find a part of the path '%s'." % os.path.abspath(path),
                                   "OpenError: (:) [Out-File], DirectoryNotFoundException",
                                   "FileOpenFailure,Microsoft.PowerShell.Commands.OutFileCommand", self.line))

    def render(self, out):
        if isinstance(out, str):
            return out
        if isinstance(out, Objects):
            if not out:
                return ""
            names = out.names or [k for k in out[0] if not k.startswith("__")]
            return format_table(out, names, out.cim) if out.table or len(names) <= 4 else format_list(out, names, out.cim)
        return "".join(str(x) + "\r\n" for x in out)

    def pipeline(self, elements, line, io):
        out = None
        for n, el in enumerate(elements):
            words = ps_words(el)
            if not words:
                continue
            name = ps_unquote(words[0]).lower()
            if words[0] == "&" and len(words) > 1:
                words = words[1:]
                name = ps_unquote(words[0]).lower()
            args = words[1:]
            handler = CMDLETS.get(name)
            if handler is not None and not (isinstance(out, str) and name in OBJECT_CMDLETS):
                out = handler(self, args, out, line)
                continue
            if isinstance(out, str) and name in OBJECT_CMDLETS:
                continue  # text from a native command passes through
            e, m, _ = find_entry(ps_unquote(words[0]), " ".join(ps_unquote(a) for a in args))
            if e is not None and "objects" in e:  # a described cmdlet: its objects go down the pipeline
                out = Objects(dict(o) for o in e["objects"])
                out.names, out.table = e.get("view"), "view" in e
                continue
            native = Io()
            code = None
            if n == 0 and not name.endswith(".ps1"):
                code = run_program(ps_unquote(words[0]), [ps_unquote(a) for a in args], native, None)
            if code is None:
                raise PsError(ps_not_found(ps_unquote(words[0]), line))
            io.error("".join(native.err))
            self.lastexit, self.ok = code, code == 0
            out = "".join(native.out)
        if out is None:
            return ""
        return out


class PsError(Exception):
    pass


class PsFailed(str):
    pass


def format_table(rows, names, cim, hide=False):
    cols = []
    for n in names:
        vals = [ps_value(prop(r, n), cim) for r in rows]
        numeric = all(isinstance(prop(r, n), (int, float)) and not isinstance(prop(r, n), bool)
                      for r in rows if prop(r, n) is not None) and any(prop(r, n) is not None for r in rows)
        cols.append((prop_name(rows[0], n), vals, numeric, max([len(n)] + [len(v) for v in vals])))

    def line(cells):
        parts = [(c.rjust(w) if num else c.ljust(w)) for c, (_, _, num, w) in zip(cells, cols)]
        return " ".join(parts).rstrip() + "\r\n"

    text = "\r\n"
    if not hide:
        text += line([c[0] for c in cols]) + line(["-" * len(c[0]) for c in cols])
    for i in range(len(rows)):
        text += line([c[1][i] for c in cols])
    return text + "\r\n\r\n"


def format_list(rows, names, cim):
    width = max(len(n) for n in names)
    text = "\r\n"
    for r in rows:
        text += "\r\n" + "".join("%s : %s\r\n" % (prop_name(r, n).ljust(width), ps_value(prop(r, n), cim)) for n in names)
    return text + "\r\n\r\n"


# ---------------------------------------------------------------- cmdlets

def c_get_wmi(ps, args, inp, line, cim=False):
    cmdlet = "Get-CimInstance" if cim else "Get-WmiObject"
    named, pos = ps_params(args)
    cls = param(named, "classname", "class")
    ns = param(named, "namespace")
    flt = param(named, "filter")
    query = param(named, "query")
    props = param(named, "property")
    cls = ps_unquote(cls[0]) if cls else (ps_unquote(pos[0]) if pos else None)
    if props is None and len(pos) > 1 and not cim:
        props = pos[1:]
    where = ps_unquote(flt[0]) if flt else None
    if query:
        m = re.fullmatch(r"\s*select\s+(.*?)\s+from\s+(\w+)(?:\s+where\s+(.*))?", ps_unquote(query[0]), re.I | re.S)
        cls, where = m.group(2), m.group(3)
        props = None if m.group(1).strip() == "*" else [m.group(1)]
    ns = ps_unquote(ns[0]) if ns else "root\\cimv2"
    try:
        rows = wmi_instances(ns, cls or "")
    except KeyError as e:
        if e.args[0] == "namespace":
            raise PsError(ps_error(cmdlet, "Invalid namespace \"%s\"" % ns, "InvalidArgument: (:) [%s], ManagementException" % cmdlet,
                                   "GetWMIManagementException,Microsoft.PowerShell.Commands.GetWmiObjectCommand", line))
        raise PsError(ps_error(cmdlet, "Invalid class \"%s\"" % cls, "InvalidType: (:) [%s], ManagementException" % cmdlet,
                               "GetWMIManagementException,Microsoft.PowerShell.Commands.GetWmiObjectCommand", line))
    if where:
        rows = [r for r in rows if wql_where(where)(r)]
    out = Objects(rows)
    out.cim = cim
    if props:
        names = ps_list(props)
        out.names = [prop_name(rows[0], p) if rows else p for p in names]
    return out


def c_where(ps, args, inp, line):
    if args and args[0].startswith("{"):
        block = ps_block(args[0].strip()[1:-1], line)
        test = lambda o: bool(run_block(ps, block, o))
    else:
        words = args
        prop_w = ps_unquote(words[0]) if words else ""
        op = words[1].lower() if len(words) > 1 else "-eq"
        value = ps_literal(words[2]) if len(words) > 2 else True
        test = lambda o: compare(prop(o, prop_w), op, value)
    out = Objects(o for o in inp or [] if test(o))
    return same_view(out, inp)


def ps_literal(w):
    low = w.lower()
    if low == "$null":
        return None
    if low in ("$true", "$false"):
        return low == "$true"
    if re.fullmatch(r"-?\d+", w):
        return int(w)
    return ps_unquote(w)


class PsRuntime(PsError):
    """An error of a script block on one object: PowerShell writes it and goes on."""


def ps_fault(message, token, line, category, error_id, parse=False):
    """PowerShell's error record text: a parse error puts the message below the marked token."""
    col = max(line.find(token), 0)
    where = "At line:1 char:%d\r\n+ %s\r\n+ %s%s\r\n" % (col + 1, line, " " * col, "~" * len(token))
    text = where + message + "\r\n" if parse else message + "\r\n" + where
    return text + ("    + CategoryInfo          : %s\r\n    + FullyQualifiedErrorId : %s\r\n \r\n" % (category, error_id))


_PS_TOKEN = re.compile(r"\s*('(?:[^']|'')*'|\d+\b|\$\w+|-[A-Za-z]+|\[string\]::\w+|\.\w+|[()+/])", re.I)
_PS_COMPARE = ("-eq", "-ne", "-gt", "-ge", "-lt", "-le", "-like", "-notlike", "-match", "-notmatch")


def ps_unexpected(token, line):
    return PsError(ps_fault("Unexpected token '%s' in expression or statement." % token, token, line,
                            "ParserError: (:) [], ParentContainsErrorRecordException", "UnexpectedToken", True))


def ps_block(text, line):
    """A script block (Where-Object's test, a calculated property's Expression) as a function of
    $_, the forms the project's scripts use: '' strings, whole numbers, $_, $true, $false, $null,
    .Property, .ToLower(), [string]::IsNullOrEmpty(), -not, + and /, the comparison operators,
    -and, -or and parentheses. Anything else fails as PowerShell fails on a bad expression, before
    the pipeline runs."""
    def bad(token):
        raise ps_unexpected(token, line)

    def fail(message, category, error_id):
        raise PsRuntime(ps_fault(message, text.strip(), line, category + ": (:) [], RuntimeException", error_id))

    toks, pos, at = [], 0, [0]
    while text[pos:].strip():
        m = _PS_TOKEN.match(text, pos)
        if not m:
            bad(text[pos:].split()[0])
        toks.append(m.group(1))
        pos = m.end()

    def peek():
        return toks[at[0]].lower() if at[0] < len(toks) else None

    def take(expected=None):
        if at[0] >= len(toks) or (expected and toks[at[0]] != expected):
            bad(toks[at[0]] if at[0] < len(toks) else "}")
        at[0] += 1
        return toks[at[0] - 1]

    def logical():  # -and and -or bind equally, left to right; the right side runs only if needed
        left = binary(additive, _PS_COMPARE, compare)
        while peek() in ("-and", "-or"):
            both, right = take().lower() == "-and", binary(additive, _PS_COMPARE, compare)
            left = (lambda l, r, both: lambda o: bool(l(o)) and bool(r(o)) if both
                    else bool(l(o)) or bool(r(o)))(left, right, both)
        return left

    def additive():
        return binary(lambda: binary(unary, ("/",), arith), ("+",), arith)

    def binary(operand, ops, apply):
        left = operand()
        while peek() in ops:
            op, right = take().lower(), operand()
            left = (lambda l, r, op: lambda o: apply(l(o), op, r(o)))(left, right, op)
        return left

    def arith(a, op, b):
        if op == "+" and isinstance(a, str):
            return a + ps_value(b, False)
        if op == "+" and a is None:
            return b
        x, y = float(a or 0), float(b or 0)
        r = x + y if op == "+" else x / y
        return int(r) if r == int(r) else r

    def unary():
        if peek() == "-not":
            take()
            inner = unary()
            return lambda o: not inner(o)
        get = primary()
        while peek() and peek().startswith("."):
            name = take()[1:]
            if peek() != "(":
                get = (lambda g, n: lambda o: member(g(o), n))(get, name)
                continue
            take("(")
            take(")")
            if name.lower() != "tolower":
                bad("." + name)
            get = (lambda g: lambda o: lower(g(o)))(get)
        return get

    def member(v, name):
        return prop(v, name) if isinstance(v, dict) else None

    def lower(v):
        if v is None:
            fail("You cannot call a method on a null-valued expression.", "InvalidOperation", "InvokeMethodOnNull")
        return str(v).lower()

    def primary():
        t = take()
        low = t.lower()
        if t[0] == "'":
            v = t[1:-1].replace("''", "'")
        elif t[0].isdigit():
            v = int(t)
        elif low == "$_":
            return lambda o: o
        elif low in ("$true", "$false", "$null"):
            v = {"$true": True, "$false": False, "$null": None}[low]
        elif low == "[string]::isnullorempty":
            take("(")
            arg = logical()
            take(")")
            return lambda o: arg(o) in (None, "")
        elif t == "(":
            inner = logical()
            take(")")
            return inner
        else:
            bad(t)
        return lambda o: v

    test = logical()
    if at[0] < len(toks):
        bad(toks[at[0]])
    return test


def run_block(ps, block, o):
    """A script block's value for one object; an error is written, and the value is $null."""
    try:
        return block(o)
    except PsRuntime as err:
        ps.io.error(str(err))
        ps.ok = False
        return None


def ps_select(ps, names, rows, line):
    """(rows, column names) of the properties a list names: a property, * or a calculated
    property @{Name|Label|N|L=...; Expression|E={...}}."""
    out, cols = [{} for _ in rows], []
    for n in names:
        if n.startswith("@{"):
            label, block = None, None
            for part, _ in split_top(n[2:-1], [";"]):
                key, _, value = part.partition("=")
                key, value = key.strip().lower(), value.strip()
                if key and "expression".startswith(key) and value.startswith("{"):
                    block = ps_block(value[1:-1], line)
                elif key and ("name".startswith(key) or "label".startswith(key)):
                    label = ps_unquote(value)
            if label is None or block is None:
                raise ps_unexpected(n, line)
            cols.append(label)
            for r, o in zip(out, rows):
                r[label] = run_block(ps, block, o)
        elif n == "*":
            for r, o in zip(out, rows):
                r.update(o)
            cols += [k for k in (rows[0] if rows else {}) if k not in cols]
        else:
            cols.append(prop_name(rows[0], n) if rows else n)
            for r, o in zip(out, rows):
                r[cols[-1]] = prop(o, n)
    return out, cols


def c_select(ps, args, inp, line):
    named, pos = ps_params(args)
    expand = param(named, "expandproperty")
    first = param(named, "first")
    props = param(named, "property") or pos
    rows = list(inp or [])
    if first:
        rows = rows[:int(first[0])]
    cim = getattr(inp, "cim", False)
    if expand:
        n = ps_unquote(expand[0])
        return [ps_value(prop(o, n), cim) for o in rows if prop(o, n) is not None]
    names = ps_list(props) if props else None
    if names and names != ["*"]:
        rows, view = ps_select(ps, names, rows, line)
    else:
        view = getattr(inp, "names", None)
    out = Objects(rows)
    out.cim, out.names = cim, view
    return out


def c_sort(ps, args, inp, line):
    named, pos = ps_params(args, ("descending", "unique"))
    keys = ps_list(param(named, "property") or pos) if (param(named, "property") or pos) else []
    rows = list(inp or [])

    def key(o):
        vals = []
        for k in keys:
            v = prop(o, k)
            vals.append((0, v, "") if isinstance(v, (int, float)) else (1, 0, str(v or "").lower()))
        return vals
    rows.sort(key=key, reverse="descending" in named)
    out = Objects(rows)
    return same_view(out, inp)


def c_group(ps, args, inp, line):
    named, pos = ps_params(args, ("noelement",))
    keys = ps_list(param(named, "property") or pos)
    groups = {}
    for o in inp or []:
        name = ", ".join(ps_value(prop(o, k), getattr(inp, "cim", False)) for k in keys)
        groups.setdefault(name, []).append(o)
    out = Objects({"Count": len(g), "Name": n} for n, g in groups.items())
    out.names = ["Count", "Name"]
    return out


def c_format(ps, args, inp, line, table=True):
    named, pos = ps_params(args, ("autosize", "auto", "hidetableheaders", "hide", "wrap", "force"))
    props = param(named, "property") or pos
    if not isinstance(inp, Objects):
        return inp
    if not inp:
        return ""
    rows, names = inp, ((None if table else getattr(inp, "list_names", None)) or inp.names
                        or [k for k in inp[0] if not k.startswith("__")])
    if props:
        rows, names = ps_select(ps, ps_list(props), inp, line)
    if table:
        return format_table(rows, names, inp.cim, "hidetableheaders" in named or "hide" in named)
    return format_list(rows, names, inp.cim)


def c_out_string(ps, args, inp, line):
    return ps.render(inp) if inp is not None else ""


def c_out_file(ps, args, inp, line):
    named, pos = ps_params(args, ("append", "force"))
    path = param(named, "filepath") or pos
    ps.write_file(ps_unquote(path[0]), ps.render(inp) if inp is not None else "", "append" in named)
    return ""


def c_echo(ps, args, inp, line):
    return "".join(ps_unquote(a) + "\r\n" for a in args)


def c_get_policy(ps, args, inp, line):
    """Get-ExecutionPolicy [-List]: Process scope, then the registry's policy values."""
    reg = {k.lower(): v for k, v in (load("registry.json") or {}).items()}

    def value(key):
        v = prop(reg.get(key.lower(), {}), "ExecutionPolicy")
        return v.get("value") if isinstance(v, dict) else v
    shell = "\\SOFTWARE\\Microsoft\\PowerShell\\1\\ShellIds\\Microsoft.PowerShell"
    scopes = [("MachinePolicy", value("HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Microsoft\\Windows\\PowerShell")),
              ("UserPolicy", value("HKEY_CURRENT_USER\\SOFTWARE\\Policies\\Microsoft\\Windows\\PowerShell")),
              ("Process", ps.policy), ("CurrentUser", value("HKEY_CURRENT_USER" + shell)),
              ("LocalMachine", value("HKEY_LOCAL_MACHINE" + shell))]
    named, pos = ps_params(args, ("list",))
    if param(named, "list") is not None:
        out = Objects({"Scope": s, "ExecutionPolicy": v or "Undefined"} for s, v in scopes)
        out.names = ["Scope", "ExecutionPolicy"]
        return out
    scope = param(named, "scope")
    if scope:
        return [dict(scopes).get(ps_unquote(scope[0]).title(), None) or "Undefined"]
    return [next((v for _, v in scopes if v), "Restricted")]


def c_set_policy(ps, args, inp, line):
    named, pos = ps_params(args, ("force",))
    policy = param(named, "executionpolicy") or pos
    scope = param(named, "scope")
    if scope and ps_unquote(scope[0]).lower() == "process":
        ps.policy = ps_unquote(policy[0])
    return ""


def c_get_service(ps, args, inp, line):
    """Get-Service [[-Name] pattern]: the services of services.json, shown as Status, Name, DisplayName."""
    named, pos = ps_params(args)
    names = ps_list(param(named, "name") or pos) if (param(named, "name") or pos) else ["*"]
    out = Objects({"Name": s.get("ServiceName"), "DisplayName": s.get("DisplayName"), "Status": s.get("Status"),
                   "StartType": s.get("StartType")}
                  for s in load("services.json") or [] if any(like(s.get("ServiceName"), n, False) for n in names))
    out.names, out.table = ["Status", "Name", "DisplayName"], True
    out.list_names = ["Name", "DisplayName", "Status", "StartType"]
    return out


def c_exit(ps, args, inp, line):
    ps.done = True
    ps.lastexit = int(args[0]) if args and re.fullmatch(r"-?\d+", args[0]) else 0
    return ""


CMDLETS = {
    "get-wmiobject": c_get_wmi, "gwmi": c_get_wmi,
    "get-ciminstance": lambda ps, a, i, l: c_get_wmi(ps, a, i, l, True), "gcim": lambda ps, a, i, l: c_get_wmi(ps, a, i, l, True),
    "where-object": c_where, "where": c_where, "?": c_where,
    "select-object": c_select, "select": c_select,
    "sort-object": c_sort, "sort": c_sort, "group-object": c_group, "group": c_group,
    "format-table": c_format, "ft": c_format,
    "format-list": lambda ps, a, i, l: c_format(ps, a, i, l, False), "fl": lambda ps, a, i, l: c_format(ps, a, i, l, False),
    "out-string": c_out_string, "out-file": c_out_file,
    "echo": c_echo, "write-output": c_echo, "write-host": c_echo,
    "get-service": c_get_service, "gsv": c_get_service,
    "get-executionpolicy": c_get_policy, "set-executionpolicy": c_set_policy, "exit": c_exit,
}
OBJECT_CMDLETS = {"where-object", "where", "?", "select-object", "select", "sort-object", "sort",
                  "group-object", "group", "format-table", "ft", "format-list", "fl"}


class Lines:
    """Standard input read one line at a time: the caller writes a command and waits for it."""

    def __init__(self, stream):
        self.stream = stream

    def next(self):
        line = self.stream.readline()
        return None if line == "" else line.rstrip("\r\n")

    def rest(self):
        """What an interactive program (diskpart, ...) reads: lines up to its "exit" or the end."""
        if not hasattr(self, "text"):
            lines = []
            while True:
                line = self.next()
                if line is None:
                    break
                lines.append(line)
                if line.strip().lower() == "exit":
                    break
            self.text = "\n".join(lines)
        return self.text


def main():
    program = os.path.basename(sys.argv[0])
    if program == "winprog.py":  # winprog.py <program> <arguments>
        program = sys.argv.pop(1)
    lines = None if sys.stdin is None or sys.stdin.isatty() else Lines(sys.stdin)

    class Live(Io):
        def write(self, s):
            sys.stdout.write(s)
            sys.stdout.flush()

        def error(self, s):
            sys.stderr.write(s)
            sys.stderr.flush()
    code = run_program(program, sys.argv[1:], Live(), lines)
    if code is None:
        sys.stderr.write("The system cannot find the file specified.\r\n")
        code = 2
    sys.stdout.flush()
    sys.exit(exit_code(code))


if __name__ == "__main__":
    main()
