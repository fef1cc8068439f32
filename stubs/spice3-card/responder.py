#!/usr/bin/env python3
"""Stand-in for the SP-ICE-3 card's FPGA, run by make-card.sh on the tree it builds.

Holds the other end of the /dev/spice3 FIFOs open so that the driver's blocking opens return, and answers
on pcu0 what the driver waits for: a list's end-of-list word on engine0 is reported as its engine-done
event, a progress id as a progress event, a write of wakeup_id as the wakeup event and a write of 1 to
abort_mark as the software-abort-done event. The trace buffer drops what is unread and records one set of samples
on each clear, and sends a timer-overflow word at each wrap of its timestamp while control register 3 enables it.
The registers in REGISTERS read back what the driver wrote (GPIO outputs, port settings, mode, power, LED, motor
and trace control registers) at once where fanotify is allowed, elsewhere as soon as the write is seen. Exits once the
tree's folder is removed.
"""
import ctypes
import os
import struct
import sys
import threading
import time

PCU_IRQ_PROGRESS, PCU_IRQ_WAKEUP, PCU_IRQ_ENGINE_DONE, PCU_IRQ_ABORT_SW_DONE = 1 << 0, 1 << 1, 1 << 2, 1 << 5
OPCODE_MASK, ARGUMENT_MASK = 0xF800_0000, 0x07FF_FFFF
EOL, SET_PROGRESS_ID = 0x0800_0000, 0x6000_0000   # control engine commands
DONE_ID_VALID = 0x0200_0000

root = sys.argv[1]
dev = os.path.join(root, 'dev', 'spice3')
sysfs = os.path.join(root, 'sys', 'class', 'engine', 'engine')
held = {name: os.open(os.path.join(dev, name), os.O_RDWR)
        for name in ('engine0', 'pcu0', 'headcomm0', 'headcomm1', 'trace')}
pcu_lock = threading.Lock()


def report(status, event_id=0):
    """Writes one 64-bit PCU event: the status in the low word, its payload in the high word."""
    with pcu_lock:
        os.write(held['pcu0'], struct.pack('<II', status, event_id))


def read_exactly(fd, count):
    data = b''
    while len(data) < count:
        data += os.read(fd, count - len(data))
    return data


def engine_stream():
    """Reads the engine packets ([engine][word count][words]) the driver writes to engine0."""
    fd = held['engine0']
    while True:
        engine, count = struct.unpack('<ii', read_exactly(fd, 8))
        words = struct.unpack('<%dI' % count, read_exactly(fd, 4 * count))
        if engine != 0:
            continue
        for word in words:
            if word & OPCODE_MASK == EOL:
                report(PCU_IRQ_ENGINE_DONE, DONE_ID_VALID | (word & ARGUMENT_MASK))
            elif word & OPCODE_MASK == SET_PROGRESS_ID:
                report(PCU_IRQ_PROGRESS, word & ARGUMENT_MASK)


threading.Thread(target=engine_stream, daemon=True).start()

TRACE_LABEL, HEAD0_TX_X, HEAD0_TX_Y, PORT_LASER_OUT0, TIMER_OVERFLOW = 126, 32, 34, 11, 127
TICKS_PER_SECOND, TIMER_OVERFLOW_ENABLE = 64_000_000, 0x8000_0000
started = time.monotonic()
unread = os.open(os.path.join(dev, 'trace'), os.O_RDONLY | os.O_NONBLOCK)


def trace_words(words):
    """Each word: timestamp (24 bits) | event type << 24, then the 32-bit payload."""
    os.write(held['trace'], b''.join(struct.pack('<II', ts & 0xFFFFFF | kind << 24, payload) for ts, kind, payload in words))


def trace_samples():
    """A cleared trace buffer drops what is unread and records anew: start label 1, head 0 at (1000, 2000),
    one laser-out-0 pulse, end label 2."""
    try:
        while os.read(unread, 65536):
            pass
    except BlockingIOError:
        pass
    t = int((time.monotonic() - started) * TICKS_PER_SECOND)
    trace_words([(t, TRACE_LABEL, 1 << 16), (t + 64, HEAD0_TX_X, 1000), (t + 64, HEAD0_TX_Y, 2000),
                 (t + 96, PORT_LASER_OUT0, 0xFFFF0000), (t + 256, TRACE_LABEL, 2 << 16)])


def timer_overflows():
    """The 24-bit timestamp wraps every 2^24 ticks (262 ms); the overflow word's payload counts the wraps."""
    wraps = 0
    while os.path.isdir(root):
        wraps += 1
        time.sleep(max(0.0, started + (wraps << 24) / TICKS_PER_SECOND - time.monotonic()))
        control3 = registers.get('tracebuffer_control3')
        if control3 and int(control3[0][0], 0) & TIMER_OVERFLOW_ENABLE:
            trace_words([(0, TIMER_OVERFLOW, wraps)])


threading.Thread(target=timer_overflows, daemon=True).start()

# Registers that read back what was written: name -> how a line shows its value ('hex', 'dec', 'bool', 'whole'
# for a file whose one line is the whole last write, 'dac' for "commanded actual", 'bits' for a list of bits, bit 0
# first, read back as "0: 0x..."). The driver writes "value" (line 0)
# or "index value" at its file offset; each file is kept as fixed-width "index: value" lines, so the written text
# is found as the bytes after the lines or, before the driver's first read, the bytes from the start.
REGISTERS = dict(
    {n: 'hex' for n in ('mode', 'power_wr_delay', 'power_wr_width', 'leds_mux', 'leds_latch', 'pow_led_pattern',
                        'headcomm_config', 'port_polarity', 'port_mux', 'port_direction', 'port_wr_delay',
                        'port_wr_width', 'port_latch')},
    **{n: 'dec' for n in ('power0_scale', 'power1_scale', 'port_level', 'disable_axes')},
    **{n: 'bool' for n in ('enable_pcorr0', 'enable_pcorr1', 'enable_vcorr0', 'enable_vcorr1', 'enable_power0cal',
                           'enable_power1cal', 'enable_pilot', 'arm_laser', 'enable_port')},
    **{n: 'bits' for n in ('tracebuffer_control0', 'tracebuffer_control1', 'tracebuffer_control2', 'tracebuffer_control3')},
    **{n: 'dec' for n in ('motor_step_width', 'motor_min_velocity')},
    **{n: 'bool' for n in ('motor_disable_limit', 'motor_zeroing')},
    power0_config='whole', power1_config='whole', dac='dac')
PORT_ACTIONS = {'port_set': lambda old, v: old | v, 'port_clear': lambda old, v: old & ~v,
                'port_toggle': lambda old, v: old ^ v}
WIDTH = 40
registers = {}   # name -> [values, last content, offset of the driver's next write before its first read]


def show(kind, value):
    if kind == 'hex':
        return '0x%08X' % (int(value, 0) & 0xFFFF_FFFF_FFFF_FFFF)
    if kind == 'dec':
        return str(int(value, 0))
    if kind == 'bool':
        return '1' if int(value, 0) else '0'
    return value


def store(name, values, seen=None, fd=None):
    """Rewrites the register's lines, unless the file no longer holds what was seen (the driver wrote again)."""
    content = b''.join(('%d: %s' % (i, v)).ljust(WIDTH - 1).encode() + b'\n' for i, v in enumerate(values))
    if fd is not None:   # a file descriptor that fanotify handed on
        os.pwrite(fd, content, 0)
        os.ftruncate(fd, len(content))
        registers[name][1] = content
        return True
    with open(os.path.join(sysfs, name), 'r+b') as f:
        if seen is not None and f.read() != seen:
            return False
        f.seek(0)
        f.write(content)
        f.truncate(len(content))
    registers[name][1] = content
    return True


def written_lines(name, data):
    """The driver's writes since the last look: the bytes after the fixed lines, and before its first read the
    bytes from its write offset up to the end of the last changed line."""
    values, last, cursor = registers[name]
    lines = data[len(last):].replace(b'\0', b'').split(b'\n')
    head = data[:len(last)]
    changed = [i for i in range(len(head)) if head[i] != last[i]]
    if changed:
        first, end = changed[0], changed[-1]
        end = head.index(b'\n', end) + 1 if b'\n' in head[end:] else len(head)
        # the writes start at the driver's offset; a write's first bytes may equal the old ones
        start = cursor if cursor <= first <= cursor + 3 else first
        lines = head[start:end].split(b'\n') + lines
        registers[name][2] = end
    return [line.decode('ascii', 'replace').split() for line in lines if line.strip()]


def apply(name, data, store=store):
    kind, values = REGISTERS.get(name), registers[name][0]
    for tokens in written_lines(name, data):
        try:
            if kind in ('whole', 'bits'):
                values[0] = ' '.join(tokens) if kind == 'whole' else '0x%08X' % sum(int(b) << i for i, b in enumerate(tokens))
                continue
            index, value = (0, tokens[0]) if len(tokens) == 1 else (int(tokens[0]), tokens[1])
            if name in PORT_ACTIONS:
                latch = registers['port_latch'][0]
                latch[index] = show('hex', str(PORT_ACTIONS[name](int(latch[index], 0), int(value, 0))))
            elif index < len(values):
                values[index] = '%s %s' % (value, value) if kind == 'dac' else show(kind, value)
        except (ValueError, IndexError):   # a write torn by a concurrent rewrite: keep the old value
            pass
    if name in PORT_ACTIONS:   # write-only: the file keeps growing, only the new bytes count
        registers[name][1] = data
        return store('port_latch', registers['port_latch'][0])
    return store(name, registers[name][0], data)


def emulate_registers():
    libc = ctypes.CDLL(None, use_errno=True)
    fd = libc.inotify_init()
    libc.inotify_add_watch(fd, sysfs.encode(), 0x2)   # IN_MODIFY
    for name in REGISTERS:
        with open(os.path.join(sysfs, name)) as f:
            lines = [line.split(': ', 1)[1].strip() for line in f if ': ' in line]
        registers[name] = [[v if REGISTERS[name] in ('whole', 'dac') else show(REGISTERS[name], v) for v in lines], b'', 0]
        store(name, registers[name][0])
    for name in PORT_ACTIONS:
        registers[name] = [[], b'', 0]
    open(os.path.join(root, 'responder.ready'), 'w').close()
    while True:
        events = os.read(fd, 4096)
        while events:
            _, _, _, size = struct.unpack_from('iIII', events)
            name = events[16:16 + size].rstrip(b'\0').decode()
            events = events[16 + size:]
            while name in registers and name not in fanotified:   # until the file holds the register's lines again
                with open(os.path.join(sysfs, name), 'rb') as f:
                    data = f.read()
                if data == registers[name][1] or apply(name, data):
                    break
            if name in watched:
                answer(name)


# the driver writes these plain files at its own offset: answer each written line, then empty the file, so that a
# restarted driver writing from the start again is answered too
watched = {'wakeup_id': lambda line: report(PCU_IRQ_WAKEUP),
           'abort_mark': lambda line: line == '1' and report(PCU_IRQ_ABORT_SW_DONE),
           'tracebuffer_clear': lambda line: line == '1' and trace_samples()}


def answer(name):
    with open(os.path.join(sysfs, name), 'r+b') as f:
        new = f.read().decode('ascii', 'replace')
        if new:
            f.truncate(0)
    for line in new.replace('\0', '').split('\n'):
        if line.strip() and ':' not in line:
            watched[name](line.strip())


fanotified = set()


def serve_registers():
    """On the card a written register reads back at once. Where fanotify is allowed, a read of a register waits
    until the writes before it (port set/clear/toggle included) are applied (elsewhere inotify applies them as soon
    as it sees them)."""
    libc = ctypes.CDLL(None, use_errno=True)
    libc.fanotify_mark.argtypes = [ctypes.c_int, ctypes.c_uint, ctypes.c_uint64, ctypes.c_int, ctypes.c_char_p]
    names = list(REGISTERS) + list(PORT_ACTIONS)
    fan = libc.fanotify_init(0x4, os.O_RDWR)   # FAN_CLASS_CONTENT
    access_perm, modify = 0x2_0000, 0x2
    if fan < 0 or any(libc.fanotify_mark(fan, 0x1, access_perm | modify, -100, os.path.join(sysfs, n).encode()) for n in names):
        return
    fanotified.update(names)
    while True:
        events = os.read(fan, 4096)
        while events:
            length, _, _, _, mask, fd, pid = struct.unpack_from('IBBHQii', events)
            events = events[length:]
            try:
                if pid != os.getpid():
                    name = os.path.basename(os.readlink('/proc/self/fd/%d' % fd))
                    data = os.pread(fd, os.fstat(fd).st_size, 0)
                    # a write shows in the register's value; a read (the driver waits) also gets the rewritten lines
                    apply(name, data, lambda name, values, seen=None: store(name, values, fd=fd) if mask & access_perm else True)
                    if not mask & access_perm:   # applied, not rewritten: the next read must not find these writes again
                        registers[name][1] = data
            finally:
                if mask & access_perm:
                    os.write(fan, struct.pack('iI', fd, 0x1))   # FAN_ALLOW
                os.close(fd)


threading.Thread(target=serve_registers, daemon=True).start()
threading.Thread(target=emulate_registers, daemon=True).start()
while os.path.isdir(root):
    time.sleep(0.2)
