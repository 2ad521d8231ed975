/* Stand-in for Windows' Kernel32.dll: the two timing calls VmdkConverter makes, on a monotonic clock */
#include <time.h>

/* Counts in nanoseconds */
int QueryPerformanceCounter(long long *count) {
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    *count = now.tv_sec * 1000000000LL + now.tv_nsec;
    return 1;
}

/* Counts per second */
int QueryPerformanceFrequency(long long *frequency) {
    *frequency = 1000000000LL;
    return 1;
}
