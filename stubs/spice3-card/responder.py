#!/usr/bin/env python3
"""Stand-in for the SP-ICE-3 card's FPGA, run by make-card.sh on the tree it builds.

Holds the other end of the /dev/spice3 FIFOs open so that the driver's blocking opens return, and answers
on pcu0 what the driver waits for: a list's end-of-list word on engine0 is reported as its engine-done
event, a progress id as a progress event, a write of wakeup_id as the wakeup event and a write of 1 to
abort_mark as the software-abort-done event. The trace buffer records one set of samples on each clear, and its
control registers read back what was written. Exits once the tree's folder is removed.
"""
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

TRACE_LABEL, HEAD0_TX_X, HEAD0_TX_Y, PORT_LASER_OUT0 = 126, 32, 34, 11
trace_tick = 0


def trace_samples():
    """A cleared trace buffer records anew: start label 1, head 0 at (1000, 2000), one laser-out-0 pulse,
    end label 2. Each word: timestamp (24 bits) | event type << 24, then the 32-bit payload."""
    global trace_tick
    t, trace_tick = trace_tick, (trace_tick + 1024) % 0x800000
    words = [(t, TRACE_LABEL, 1 << 16), (t + 64, HEAD0_TX_X, 1000), (t + 64, HEAD0_TX_Y, 2000),
             (t + 96, PORT_LASER_OUT0, 0xFFFF0000), (t + 256, TRACE_LABEL, 2 << 16)]
    os.write(held['trace'], b''.join(struct.pack('<II', ts | kind << 24, payload) for ts, kind, payload in words))


def trace_registers():
    """The trace buffer's control registers take a list of bits (bit 0 first) and read back "0: 0x..."."""
    while os.path.isdir(root):
        for n in range(4):
            try:
                with open(os.path.join(sysfs, 'tracebuffer_control%d' % n), 'r+b') as f:
                    content = f.read()
                    bits = [line.split() for line in content.replace(b'\0', b'').split(b'\n') if line.strip() and b':' not in line]
                    if bits:
                        f.seek(0)
                        f.write(('0: 0x%08X' % sum(int(b) << i for i, b in enumerate(bits[-1]))).ljust(63).encode() + b'\n')
                        f.flush()
                        if os.fstat(f.fileno()).st_size == len(content):
                            f.truncate(64)
            except OSError:
                pass
        time.sleep(0.005)


threading.Thread(target=trace_registers, daemon=True).start()

# the driver appends each write to these plain files: answer the new lines
watched = {'wakeup_id': lambda line: report(PCU_IRQ_WAKEUP),
           'abort_mark': lambda line: line == '1' and report(PCU_IRQ_ABORT_SW_DONE),
           'tracebuffer_clear': lambda line: line == '1' and trace_samples()}
offsets = {name: os.path.getsize(os.path.join(sysfs, name)) for name in watched}
while os.path.isdir(root):
    for name, answer in watched.items():
        path = os.path.join(sysfs, name)
        try:
            size = os.path.getsize(path)
        except OSError:
            break
        if size > offsets[name]:
            with open(path, 'rb') as f:
                f.seek(offsets[name])
                new = f.read(size - offsets[name]).decode('ascii', 'replace')
            offsets[name] = size
            for line in new.replace('\0', '').split('\n'):
                if line.strip() and ':' not in line:
                    answer(line.strip())
    time.sleep(0.005)
