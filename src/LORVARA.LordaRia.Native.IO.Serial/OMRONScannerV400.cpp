// LORVARA.LordaRia.Native.IO.Serial: the OMRON V400 code reader's serial port on POSIX (termios),
// called by OMRONScannerV400.cs. Frames end in the reader's end of transmission.
#include <atomic>
#include <chrono>
#include <condition_variable>
#include <cstdint>
#include <cstring>
#include <fcntl.h>
#include <mutex>
#include <poll.h>
#include <string>
#include <termios.h>
#include <thread>
#include <unistd.h>

typedef void (*ReadCallback)(const char* value, int length);

struct OMRONScannerV400
{
    std::string portName;
    uint32_t baudRate;
    uint8_t parity;
    uint8_t dataBits;
    uint8_t stopBits;
    std::string eot;
    ReadCallback callback = nullptr;
    std::atomic<int> fd{-1};
    std::atomic<bool> reading{false};
    std::thread reader;
    std::mutex requestMutex;
    std::mutex frameMutex;
    std::condition_variable frameArrived;
    bool waiting = false;
    bool answered = false;
    std::string answer;
};

static const int ReceiveTimeout = 2000;

// .NET's Parity (None, Odd, Even, Mark, Space) and StopBits (None, One, Two, OnePointFive) values.
enum { ParityOdd = 1, ParityEven = 2, ParityMark = 3, ParitySpace = 4 };
enum { StopBitsTwo = 2, StopBitsOnePointFive = 3 };

static bool ToSpeed(uint32_t baudRate, speed_t& speed)
{
    static const struct { uint32_t rate; speed_t speed; } speeds[] = {
        {1200, B1200}, {2400, B2400}, {4800, B4800}, {9600, B9600}, {19200, B19200},
        {38400, B38400}, {57600, B57600}, {115200, B115200}, {230400, B230400}};
    for (const auto& entry : speeds)
    {
        if (entry.rate == baudRate)
        {
            speed = entry.speed;
            return true;
        }
    }
    return false;
}

static bool Configure(OMRONScannerV400* scanner, int fd)
{
    termios tio;
    speed_t speed;
    if (tcgetattr(fd, &tio) != 0 || !ToSpeed(scanner->baudRate, speed))
        return false;
    cfmakeraw(&tio);
    tio.c_cflag &= ~(CSIZE | PARENB | PARODD | CSTOPB | CRTSCTS);
    tio.c_cflag |= CLOCAL | CREAD;
    tio.c_cflag |= scanner->dataBits == 5 ? CS5 : scanner->dataBits == 6 ? CS6 : scanner->dataBits == 7 ? CS7 : CS8;
    if (scanner->parity == ParityOdd || scanner->parity == ParityEven)
        tio.c_cflag |= PARENB | (scanner->parity == ParityOdd ? PARODD : 0);
#ifdef CMSPAR
    if (scanner->parity == ParityMark || scanner->parity == ParitySpace)
        tio.c_cflag |= PARENB | CMSPAR | (scanner->parity == ParityMark ? PARODD : 0);
#endif
    if (scanner->stopBits == StopBitsTwo || scanner->stopBits == StopBitsOnePointFive)
        tio.c_cflag |= CSTOPB;
    tio.c_cc[VMIN] = 1;
    tio.c_cc[VTIME] = 0;
    return cfsetispeed(&tio, speed) == 0 && cfsetospeed(&tio, speed) == 0
        && tcsetattr(fd, TCSANOW, &tio) == 0 && tcflush(fd, TCIOFLUSH) == 0;
}

// A frame goes to the call waiting for an answer, else to the read callback.
static void Deliver(OMRONScannerV400* scanner, const std::string& frame)
{
    std::unique_lock<std::mutex> lock(scanner->frameMutex);
    if (scanner->waiting && !scanner->answered)
    {
        scanner->answer = frame;
        scanner->answered = true;
        scanner->frameArrived.notify_all();
        return;
    }
    lock.unlock();
    if (scanner->callback != nullptr)
        scanner->callback(frame.c_str(), static_cast<int>(frame.size()));
}

static void ReadLoop(OMRONScannerV400* scanner)
{
    std::string received;
    char buffer[256];
    while (scanner->reading)
    {
        pollfd request = {scanner->fd, POLLIN, 0};
        if (poll(&request, 1, 50) <= 0)
            continue;
        ssize_t count = read(scanner->fd, buffer, sizeof buffer);
        if (count <= 0)
        {
            std::this_thread::sleep_for(std::chrono::milliseconds(50));
            continue;
        }
        received.append(buffer, count);
        size_t end;
        while (!scanner->eot.empty() && (end = received.find(scanner->eot)) != std::string::npos)
        {
            std::string frame = received.substr(0, end + scanner->eot.size());
            received.erase(0, frame.size());
            Deliver(scanner, frame);
        }
    }
}

static bool Write(int fd, const std::string& data)
{
    size_t written = 0;
    while (written < data.size())
    {
        ssize_t count = write(fd, data.data() + written, data.size() - written);
        if (count <= 0)
            return false;
        written += count;
    }
    return true;
}

static bool Request(OMRONScannerV400* scanner, const std::string& data, char* response, int length)
{
    std::lock_guard<std::mutex> request(scanner->requestMutex);
    if (scanner->fd < 0)
        return false;
    std::unique_lock<std::mutex> lock(scanner->frameMutex);
    scanner->waiting = true;
    scanner->answered = false;
    lock.unlock();
    bool written = Write(scanner->fd, data);
    lock.lock();
    bool answered = written && scanner->frameArrived.wait_for(lock, std::chrono::milliseconds(ReceiveTimeout),
        [scanner] { return scanner->answered; });
    scanner->waiting = false;
    if (answered)
    {
        strncpy(response, scanner->answer.c_str(), length - 1);
        response[length - 1] = '\0';
    }
    return answered;
}

extern "C"
{
    OMRONScannerV400* CreateOMRONScannerV400(const char* portName, uint32_t baudRate, uint8_t parity,
        uint8_t dataBits, uint8_t stopBits, const char* eot)
    {
        OMRONScannerV400* scanner = new OMRONScannerV400();
        scanner->portName = portName;
        scanner->baudRate = baudRate;
        scanner->parity = parity;
        scanner->dataBits = dataBits;
        scanner->stopBits = stopBits;
        scanner->eot = eot;
        return scanner;
    }

    void SetOMRONScannerV400InstanceReadCallback(OMRONScannerV400* scanner, ReadCallback callback)
    {
        scanner->callback = callback;
    }

    bool ConnectOMRONScannerV400Instance(OMRONScannerV400* scanner)
    {
        std::lock_guard<std::mutex> request(scanner->requestMutex);
        if (scanner->fd >= 0)
            return true;
        int fd = open(scanner->portName.c_str(), O_RDWR | O_NOCTTY | O_CLOEXEC);
        if (fd < 0)
            return false;
        if (!Configure(scanner, fd))
        {
            close(fd);
            return false;
        }
        scanner->fd = fd;
        scanner->reading = true;
        scanner->reader = std::thread(ReadLoop, scanner);
        return true;
    }

    bool DisconnectOMRONScannerV400Instance(OMRONScannerV400* scanner)
    {
        std::lock_guard<std::mutex> request(scanner->requestMutex);
        if (scanner->fd < 0)
            return true;
        scanner->reading = false;
        scanner->reader.join();
        bool closed = close(scanner->fd) == 0;
        scanner->fd = -1;
        return closed;
    }

    bool OMRONScannerV400InstanceIsConnected(OMRONScannerV400* scanner)
    {
        return scanner->fd >= 0;
    }

    void DisposeOMRONScannerV400(OMRONScannerV400* scanner)
    {
        DisconnectOMRONScannerV400Instance(scanner);
        delete scanner;
    }

    bool OMRONScannerV400InstanceSendData(OMRONScannerV400* scanner, const char* data)
    {
        std::lock_guard<std::mutex> request(scanner->requestMutex);
        return scanner->fd >= 0 && Write(scanner->fd, data);
    }

    bool OMRONScannerV400InstanceSendDataWithResponse(OMRONScannerV400* scanner, const char* data, char* response, int length)
    {
        return Request(scanner, data, response, length);
    }

    bool OMRONScannerV400InstanceReadCode(OMRONScannerV400* scanner, char* response, int length)
    {
        return Request(scanner, "M" + scanner->eot, response, length);
    }
}
